/*
 * Console entry point that prints a banner, starts the UPnP sample device, and keeps it running
 * until the user presses return, then stops it.
 */
using System;

namespace OpenSource.DeviceBuilder
{
	class SampleDeviceMain
	{
		[STAThread]
		static void Main(string[] args)
		{
			Console.WriteLine ("UPnP .NET Framework Stack");
			Console.WriteLine ("Device Builder Build#" + "1.0.4931.29922");
			SampleDevice MyDevice = new SampleDevice();
			
			MyDevice.Start();
			Console.WriteLine ("Press return to stop device.");
			Console.ReadLine();
			MyDevice.Stop();
		}
	}
}
