/*
 * Writes timestamped debug lines to a fresh file under the user's application-data folder. The
 * static constructor runs once before the first Write: it creates the log folder, deletes the
 * oldest .log files, and opens a new file that every later Write appends to.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace UPnPSampleDevice
{
    public class Log
    {
		private static TextWriter writer;

        static Log()
        {
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(Path.Combine("Zenvobex-Software", "Zenvobex-Software UPnP Player"), "Logs"));
            Directory.CreateDirectory(logDir);

            // Cleanup old log files
            SortedDictionary<DateTime, string> fileDates = new SortedDictionary<DateTime, string>();
            string[] files = Directory.GetFiles(logDir, "*.log");
            foreach (string file in files)
            {
                DateTime sd = File.GetLastWriteTime(file);
                // Files that share a last-write time with one already recorded are left out, so
                // they are neither deleted nor counted.
                if (!fileDates.ContainsKey(sd))
                {
                    fileDates.Add(sd, file);
                }
            }

            int counter = 0;
            foreach (string file in fileDates.Values)
            {
                // The dictionary yields the oldest files first. With 15 existing files, deletion
                // goes on while counter is 0 through 5, which removes six and keeps 9 plus the new
                // file. A failed delete does not advance counter, so the next file is tried
                // instead.
                if (counter > fileDates.Count - 10)
                {
                    // Keep last 10 log files
                    break;
                }

                try
                {
                    File.Delete(file);
                    counter++;
                }
                catch(Exception)
                {
                }
            }

            // Create new log file
            string filename = Path.Combine(logDir, String.Format("Debug{0}.log", DateTime.Now.ToString("yyMMdd-HHmmss")));
            writer = File.CreateText(filename);
        }

        ~Log()
        {
            writer.Close();
        }
        
        public static void Write(string text, params Object[] args)
        {
            if (writer!=null)
            {
                // text is always used as a format string, so literal braces in it must be doubled
                // even with no args. Flushing after every line keeps the file current if the
                // process ends abruptly.
                writer.WriteLine("{0} - {1}", DateTime.Now.ToString(), String.Format(text, args));
                writer.Flush();
            }
        }
    }
}
