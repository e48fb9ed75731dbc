/*
 * Drives an external player executable for the transport service: callers store a file URL and a
 * start offset, and Play launches the player with both on its command line. At most one player
 * process is tracked. Play stops the previous one first, and Stop asks it to close and then
 * releases it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SampleDevice
{
    class PlayerController
    {
        private Process p;
        private string fileUrl = String.Empty;
        private TimeSpan startTime = new TimeSpan();

        /// <summary>
        /// The existence check in the constructor resolves this relative path against the current
        /// working directory.
        /// </summary>
        private string playerPath = "VLC\\vlc.exe";
        /// <summary>
        /// {0} is the escaped file URL inside quotes and {1} the start offset in whole seconds;
        /// after a seek to 0:01:30 the argument reads --start-time=90.
        /// </summary>
        private string commandMask = "-vvv --fullscreen --start-time={1} -- \"{0}\"";

        public Boolean PlayerMissing
        {
            get;
            private set;
        }

        public PlayerController()
        {
            PlayerMissing = !File.Exists(playerPath);
        }
        public void SeekPosition(string pos)
        {
            // TimeSpan.Parse throws FormatException for text it cannot read, and that exception
            // reaches the caller. SetNewFile does not reset the offset, so it also applies to
            // files set later.
            startTime = TimeSpan.Parse(pos);
        }

        public void SetNewFile(String url)
        {
            fileUrl = url;
        }

        public void Play()
        {
			if (!String.IsNullOrEmpty(fileUrl)) {
                if (p != null) {
                    Stop();
                }

                Console.WriteLine("Try to play:");
                Console.WriteLine(" \\");
                Console.WriteLine("   File Url: " + fileUrl);
                Console.WriteLine("   commandMask: " + commandMask);
                Console.WriteLine("   playerPath: " + playerPath);
                Console.WriteLine(" /");

				p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = playerPath;
                // The int cast truncates fractional seconds, so an offset of 0:00:05.9 starts at
                // 5.
                p.StartInfo.Arguments = string.Format(commandMask, EscapeArgument(fileUrl), (int)startTime.TotalSeconds);
                p.Start();
            }
        }

        /// <summary>
        /// Keeps the URL a single quoted argument: embedded quotes become %22, and trailing
        /// backslashes are doubled so the closing quote is not read as escaped. A value ending in
        /// one backslash gets two, which the command-line parser reads back as one.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            string escaped = value.Replace("\"", "%22");
            int trailing = escaped.Length - escaped.TrimEnd('\\').Length;
            return escaped + new string('\\', trailing);
        }

        public void Stop() {
            if (p != null && !p.HasExited) {
                // CloseMainWindow only requests a close and does not wait. The process is
                // released either way.
                p.CloseMainWindow();
            }
            if (p != null) {
                p.Dispose();
            }
            p = null;
        }
    }
}
