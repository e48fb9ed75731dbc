using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using UPnPSampleDevice.Tests;
using Xunit;

namespace OpenSource.DeviceBuilder.Tests
{
	/// <summary>
	/// Runs in the LAN stand-in: each test starts SampleDevice as Program does and acts as the
	/// control point.
	/// </summary>
	public class DeviceTests : IDisposable
	{
		/// <summary>
		/// SSDP's multicast address and port, where the device's announcements go.
		/// </summary>
		static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
		static readonly XNamespace D = "urn:schemas-upnp-org:device-1-0";
		/// <summary>
		/// The constructor deletes this file so that arguments left by an earlier test cannot
		/// satisfy a later one.
		/// </summary>
		static readonly string PlayerArgs = Path.Combine(Path.GetTempPath(), "vlc-standin.args");

		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own device, which
		/// Dispose stops.
		/// </summary>
		readonly SampleDevice device = new SampleDevice();
		/// <summary>
		/// Console output is redirected here so that tests can look for the
		/// "Transport_Action(args)" log lines.
		/// </summary>
		readonly StringWriter console = new StringWriter();
		readonly UdpClient multicast = new UdpClient { ExclusiveAddressUse = false };
		readonly string location;
		readonly XDocument description;
		bool stopped;

		public DeviceTests()
		{
			// PlayerController starts VLC\vlc.exe from the working directory.
			Directory.SetCurrentDirectory(Stubs.Folder);
			File.Delete(PlayerArgs);
			Console.SetOut(console);
			// ReuseAddress lets this socket share port 1900 with the device's SSDP socket. It is
			// bound and joined before device.Start so that the first alive announcement is not
			// missed.
			multicast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			multicast.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
			multicast.JoinMulticastGroup(Group.Address, SampleDevice.GetDefaultLocalIP());
			// Receive loops until a match arrives, so this timeout is what ends a silent wait:
			// each Receive throws after 5 s and fails the test instead of hanging it.
			multicast.Client.ReceiveTimeout = 5000;
			device.Start();

			// An ephemeral port on the local address; the device answers the search by unicast to
			// this port.
			using (var search = new UdpClient(new IPEndPoint(SampleDevice.GetDefaultLocalIP(), 0)))
			{
				byte[] request = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: upnp:rootdevice\r\n\r\n");
				search.Send(request, request.Length, Group);
				search.Client.ReceiveTimeout = 5000;
				string answer = Receive(search, "ST: upnp:rootdevice");
				// The Substring offset 10 is the length of "LOCATION: ". Single throws if the
				// answer has no LOCATION line or more than one.
				location = answer.Split(new[] { "\r\n" }, StringSplitOptions.None).Single(l => l.StartsWith("LOCATION: ")).Substring(10);
			}
			description = XDocument.Load(location);
		}

		public void Dispose()
		{
			// AnnouncesOnStartAndSaysByebyeOnStop stops the device itself and sets this flag so
			// that Stop is not called twice.
			if (!stopped)
			{
				device.Stop();
			}
			multicast.Close();
		}

		static string Receive(UdpClient client, string text)
		{
			while (true)
			{
				IPEndPoint from = null;
				string message = Encoding.ASCII.GetString(client.Receive(ref from));
				if (message.Contains(text))
				{
					return message;
				}
			}
		}

		string Url(string element)
		{
			// Takes the first element with the given name and resolves it against the location, so
			// a relative "/service0/control" becomes an absolute URL on the device's host and
			// port.
			return new Uri(new Uri(location), description.Descendants(D + element).First().Value).ToString();
		}

		/// <summary>
		/// Always sends InstanceID 0 first and splices args in as raw XML, so callers must pass
		/// well-formed elements.
		/// </summary>
		XElement Soap(string action, string args, out int status)
		{
			var request = (HttpWebRequest)WebRequest.Create(Url("controlURL"));
			request.Method = "POST";
			request.ContentType = "text/xml; charset=\"utf-8\"";
			request.Headers["SOAPACTION"] = "\"urn:schemas-upnp-org:service:AVTransport:1#" + action + "\"";
			byte[] body = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + action
				+ " xmlns:u=\"urn:schemas-upnp-org:service:AVTransport:1\"><InstanceID>0</InstanceID>" + args + "</u:" + action + "></s:Body></s:Envelope>");
			request.GetRequestStream().Write(body, 0, body.Length);
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e)
			{
				// GetResponse throws on a non-2xx status, and faults arrive as 500, so the fault
				// body is read from the exception's response.
				response = (HttpWebResponse)e.Response;
			}
			using (response)
			{
				status = (int)response.StatusCode;
				// The first child of Body is either the action's Response element or s:Fault.
				return XDocument.Load(response.GetResponseStream()).Root.Descendants().First(e => e.Parent.Name.LocalName == "Body");
			}
		}

		XElement Soap(string action, string args = "")
		{
			int status;
			XElement answer = Soap(action, args, out status);
			Assert.Equal(200, status);
			return answer;
		}

		/// <summary>
		/// The arguments the player stand-in was started with, once it has recorded them.
		/// </summary>
		static string[] PlayerStartedWith()
		{
			// Polls for up to 50 × 100 ms = 5 s. If the file never appears, ReadAllLines throws
			// and fails the test.
			for (int i = 0; i < 50 && !File.Exists(PlayerArgs); i++)
			{
				System.Threading.Thread.Sleep(100);
			}
			return File.ReadAllLines(PlayerArgs);
		}

		static string ErrorCode(XElement fault)
		{
			// The error code is matched by local name, whatever namespace it is in.
			return fault.Descendants().Single(e => e.Name.LocalName == "errorCode").Value;
		}

		[Fact]
		public void AnnouncesOnStartAndSaysByebyeOnStop()
		{
			Assert.Contains("LOCATION: " + location, Receive(multicast, "NTS: ssdp:alive"));
			device.Stop();
			stopped = true;
			Assert.Contains("NT: upnp:rootdevice", Receive(multicast, "NTS: ssdp:byebye"));
		}

		[Fact]
		public void DescriptionGivesTheDeviceItsIconsAndTheServiceScpd()
		{
			Assert.Equal("HS UPnP Player - " + Environment.MachineName, description.Descendants(D + "friendlyName").Single().Value);
			var web = new WebClient();
			// A PNG begins 0x89 'P' 'N' 'G', and an ICO begins 0,0,1,0 (a reserved word of zero,
			// then type 1). The first url element in the description is the icon's.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, web.DownloadData(Url("url")).Take(4));
			Assert.Equal(new byte[] { 0, 0, 1, 0 }, web.DownloadData(new Uri(new Uri(location), "/favicon.ico")).Take(4));

			XDocument scpd = XDocument.Load(Url("SCPDURL"));
			XNamespace s = "urn:schemas-upnp-org:service-1-0";
			XElement seek = scpd.Descendants(s + "action").Single(a => a.Element(s + "name").Value == "Seek");
			Assert.Equal(new[] { "InstanceID", "Unit", "Target" }, seek.Descendants(s + "argument").Select(a => a.Element(s + "name").Value));
			XElement seekMode = scpd.Descendants(s + "stateVariable").Single(v => v.Element(s + "name").Value == "A_ARG_TYPE_SeekMode");
			Assert.Contains("TAPE-INDEX", seekMode.Descendants(s + "allowedValue").Select(v => v.Value));
			Assert.Equal("yes", scpd.Descendants(s + "stateVariable").Single(v => v.Element(s + "name").Value == "LastChange").Attribute("sendEvents").Value);
		}

		[Fact]
		public void GetTransportInfoAnswersSampleDevicesValues()
		{
			XElement answer = Soap("GetTransportInfo");
			Assert.Equal(new[] { "PLAYING", "OK", "1" }, answer.Elements().Select(e => e.Value));
			Assert.Contains("Transport_GetTransportInfo(0)", console.ToString());
		}

		[Fact]
		public void SetUriSeekAndPlayStartThePlayer()
		{
			Soap("SetAVTransportURI", "<CurrentURI>http://media/a b.mp4</CurrentURI><CurrentURIMetaData></CurrentURIMetaData>");
			// REL_TIME 00:01:30 is 1 × 60 + 30 = 90 seconds, so the player is expected to get
			// --start-time=90, with the URI, space included, as one argument after "--".
			Soap("Seek", "<Unit>REL_TIME</Unit><Target>00:01:30</Target>");
			Soap("Play", "<Speed>1</Speed>");
			Assert.Equal(new[] { "-vvv", "--fullscreen", "--start-time=90", "--", "http://media/a b.mp4" }, PlayerStartedWith());
		}

		[Fact]
		public void FaultsForUnknownActionsBadArgumentsAndFailingHandlers()
		{
			int status;
			// Rewind is no action: error 401 inside an HTTP 500. Speed 2 is no enum value (402),
			// and "abc" is no time, so the handler fails (501).
			Assert.Equal("401", ErrorCode(Soap("Rewind", "", out status)));
			Assert.Equal(500, status);
			Assert.Equal("402", ErrorCode(Soap("Play", "<Speed>2</Speed>", out status)));
			Assert.Equal("501", ErrorCode(Soap("Seek", "<Unit>REL_TIME</Unit><Target>abc</Target>", out status)));
			// Other units are ignored, so their target is never parsed.
			Soap("Seek", "<Unit>TRACK_NR</Unit><Target>abc</Target>");
		}

		[Fact]
		public void StopAndTheLoggedOnlyActionsAnswerEmpty()
		{
			foreach (string action in new[] { "Stop", "Next", "Previous", "Pause" })
			{
				Assert.Empty(Soap(action).Elements());
				Assert.Contains("Transport_" + action + "(0)", console.ToString());
			}
			Assert.Empty(Soap("SetPlayMode", "<NewPlayMode>SHUFFLE</NewPlayMode>").Elements());
			// The log joins the arguments with no separator: 0 followed by SHUFFLE.
			Assert.Contains("Transport_SetPlayMode(0SHUFFLE)", console.ToString());
		}

		[Fact]
		public void SubscriberGetsLastChange()
		{
			// The listener stands in for a control point's event server. After the SUBSCRIBE
			// answer carries a SID, the device connects here and sends its initial NOTIFY with SEQ
			// 0.
			var callback = new TcpListener(SampleDevice.GetDefaultLocalIP(), 0);
			callback.Start();
			var request = (HttpWebRequest)WebRequest.Create(Url("eventSubURL"));
			request.Method = "SUBSCRIBE";
			request.Headers["CALLBACK"] = "<http://" + callback.LocalEndpoint + "/event>";
			request.Headers["NT"] = "upnp:event";
			request.Headers["TIMEOUT"] = "Second-60";
			using (var response = (HttpWebResponse)request.GetResponse())
			{
				Assert.StartsWith("uuid:", response.Headers["SID"]);
			}
			using (TcpClient notify = callback.AcceptTcpClient())
			{
				var reader = new StreamReader(notify.GetStream());
				string line, headers = "";
				while ((line = reader.ReadLine()) != "")
				{
					headers += line + "\n";
				}
				Assert.StartsWith("NOTIFY /event HTTP/1.1", headers);
				Assert.Contains("SEQ: 0", headers);
				// The offset 16 is the length of "CONTENT-LENGTH: "; the body is then read to
				// exactly that length.
				char[] body = new char[int.Parse(headers.Split('\n').Single(h => h.StartsWith("CONTENT-LENGTH: ")).Substring(16))];
				reader.ReadBlock(body, 0, body.Length);
				XDocument properties = XDocument.Parse(new string(body));
				Assert.Equal("Sample String", properties.Descendants("LastChange").Single().Value);
			}
			callback.Stop();
		}

		[Fact]
		public void PlayWithoutUrlStartsNothing()
		{
			Soap("Play", "<Speed>1</Speed>");
			// The check runs at once, without PlayerStartedWith's polling.
			Assert.False(File.Exists(PlayerArgs));
		}

		[Fact]
		public void PlayEscapesQuotesAndTrailingBackslashes()
		{
			// Only a next URI is set here, yet Play is expected to start the player with it:
			// quotes become %22 and the trailing backslash is kept.
			Soap("SetNextAVTransportURI", "<NextURI>http://media/\"a\"\\</NextURI><NextURIMetaData></NextURIMetaData>");
			Soap("Play", "<Speed>1</Speed>");
			Assert.Equal("http://media/%22a%22\\", PlayerStartedWith().Last());
		}
	}
}
