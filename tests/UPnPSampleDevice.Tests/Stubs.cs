using System;
using System.IO;

namespace UPnPSampleDevice.Tests
{
	static class Stubs
	{
		/// <summary>
		/// The repository's stubs/ folder, found above the test assembly.
		/// </summary>
		public static readonly string Folder = Find();

		static string Find()
		{
			string folder = Path.GetDirectoryName(typeof(Stubs).Assembly.Location);
			while (!Directory.Exists(Path.Combine(folder, "stubs")))
			{
				folder = Path.GetDirectoryName(folder);
			}
			return Path.Combine(folder, "stubs");
		}
	}
}
