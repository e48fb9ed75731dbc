/*
 * Checks that one Log.Write call prunes older .log files down to the nine most recently modified
 * and starts a Debug log whose first line is a timestamp, " - " and the formatted message.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UPnPSampleDevice.Tests
{
	public class LogTests
	{
		[Fact]
		public void WriteStartsANewLogBesideTheNineNewestOld()
		{
			// Log finds its folder once, when first touched.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "LogTests-" + Guid.NewGuid()));
			// On Unix, ApplicationData resolves from XDG_CONFIG_HOME, so this path lies inside the
			// fresh temp folder set above.
			string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenvobex-Software", "Zenvobex-Software UPnP Player", "Logs");
			Directory.CreateDirectory(logs);
			for (int i = 0; i < 12; i++)
			{
				string old = Path.Combine(logs, "old" + i + ".log");
				File.WriteAllText(old, "");
				// old0 is dated 20 days back and old11 nine days back, so old3 to old11 are the
				// nine newest.
				File.SetLastWriteTime(old, DateTime.Now.AddDays(i - 20));
			}

			Log.Write("Play {0} from {1}", "a.mp4", 90);

			string[] files = Directory.GetFiles(logs, "*.log").Select(Path.GetFileName).OrderBy(f => f).ToArray();
			Assert.Equal(new[] { "old10.log", "old11.log", "old3.log", "old4.log", "old5.log", "old6.log", "old7.log", "old8.log", "old9.log" }, files.Where(f => f.StartsWith("old")));
			string newest = Path.Combine(logs, files.Single(f => f.StartsWith("Debug")));
			using (var reader = new StreamReader(new FileStream(newest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				string[] line = reader.ReadLine().Split(new[] { " - " }, 2, StringSplitOptions.None);
				DateTime.Parse(line[0]);
				Assert.Equal("Play a.mp4 from 90", line[1]);
			}
		}
	}
}
