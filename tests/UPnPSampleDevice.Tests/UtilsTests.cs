/*
 * Tests the Utils network and scheduled-task helpers on a machine with an interface named lan0.
 * The repository's stubs folder goes first on PATH, so the schtasks found there runs instead of
 * any other. MAC lookups are compared with lan0's own address. The task tests check the files
 * ReSchedulePcBoot writes and that ScheduleTaskExists follows creation and removal.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace UPnPSampleDevice.Tests
{
	/// <summary>
	/// Runs in the LAN stand-in, whose interface is lan0, with the schtasks stand-in on PATH.
	/// </summary>
	public class UtilsTests
	{
		/// <summary>
		/// Single throws when no interface, or more than one, is named lan0, which fails the tests
		/// that read this field.
		/// </summary>
		static readonly NetworkInterface Lan = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == "lan0");

		public UtilsTests()
		{
			// xUnit builds a new instance for each test, so this check keeps the folder from being
			// prepended again each time.
			if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Stubs.Folder))
			{
				Environment.SetEnvironmentVariable("PATH", Stubs.Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
			}
		}

		[Fact]
		public void DefaultLocalIPIsTheLanAddress()
		{
			Assert.Equal(Lan.GetIPProperties().UnicastAddresses.Single(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address, Utils.GetDefaultLocalIP());
		}

		[Fact]
		public void MacOfTheLanAddressAndOfLoopbackIsTheLanInterfaces()
		{
			// BitConverter.ToString gives hyphen-separated hex pairs, so bytes 0x0A,0x1B become
			// "0A-1B".
			string mac = BitConverter.ToString(Lan.GetPhysicalAddress().GetAddressBytes());
			Assert.Equal(mac, Utils.RequestMACAddress(Utils.GetDefaultLocalIP()));
			Assert.Equal(mac, Utils.RequestMACAddress(IPAddress.Parse("127.0.0.1")));
		}

		[Fact]
		public void MacOfAnAbsentHostIsEmpty()
		{
			// Nothing in the LAN stand-in has this address, so no ARP answer comes.
			Assert.Equal(String.Empty, Utils.RequestMACAddress(IPAddress.Parse("10.77.0.254")));
		}

		[Fact]
		public void ReSchedulePcBootWritesTheTaskAndItsBatch()
		{
			string xml = Path.Combine(Path.GetTempPath(), "task_import.xml");
			Utils.ReSchedulePcBoot(true);
			// schtasks reads the file in the encoding its declaration names, UTF-16.
			new System.Xml.XmlDocument().Load(xml);
			string task = File.ReadAllText(xml);
			Assert.Contains("<Command>" + Assembly.GetEntryAssembly().Location + "</Command>", task);
			Assert.Contains("<Arguments>min</Arguments>", task);
			Assert.Contains("<UserId>" + Environment.MachineName + "\\" + Environment.UserName + "</UserId>", task);
			Assert.Equal("schtasks /delete /f /tn \"HS UPnP Player\"\r\nschtasks /create /xml \"" + xml + "\" /tn \"HS UPnP Player\"",
				File.ReadAllText(Path.Combine(Path.GetTempPath(), "task_import.bat")));
		}

		[Fact]
		public void ScheduleTaskExistsUntilRemoved()
		{
			System.Diagnostics.Process.Start("schtasks", "/create /xml \"" + Path.GetTempFileName() + "\" /tn \"HS UPnP Player\"").WaitForExit();
			Assert.True(Utils.ScheduleTaskExists());
			Utils.RemovePcBootSchedule();
			// Polls up to 50 times 100 ms apart, about five seconds, before requiring the task to
			// be gone.
			for (int i = 0; i < 50 && Utils.ScheduleTaskExists(); i++)
			{
				Thread.Sleep(100);
			}
			Assert.False(Utils.ScheduleTaskExists());
		}
	}
}
