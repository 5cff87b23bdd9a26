/*
 * Appends timestamped messages to a text log file encoded as UTF-16, creating the file's folder
 * when it is missing. The path comes from the constructor or SetLogPath. When the path is still
 * empty at the first write, a per-day path under the current working directory is built and kept
 * for later calls.
 */
using System;
using System.IO;
using System.Text;

namespace MxDeviceMgmtLib
{
    public class Logger
    {
	    private int logSize = 0;
        private string logPath;
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string LogPath { get; set; }
        public Logger()
        { }
        public Logger(string logPath)
        {
            LogPath = logPath;
        }

        public void LogEvent(string format, params object[] arg)
        {
            // The text is formatted first, so the single-argument overload receives finished text.
            // A format string whose placeholders don't match arg throws FormatException before
            // anything is written.
            LogEvent(string.Format(format, arg));
        }

        public void LogEvent(string message)
        {
            if (string.IsNullOrEmpty(LogPath) == true)
            {
                // The path is a year folder, then a month folder, then a file named by the full
                // date. Once LogPath is filled in here it stays set, so later calls in the same
                // process reuse this file.
                LogPath = string.Format(@"{0}\{1:yyyy}\{1:MM}\{1:yyyy-MM-dd}.txt",
                    Directory.GetCurrentDirectory(), DateTime.Now);

            }
            FileInfo file = new FileInfo(LogPath);

            // FileInfo.Directory is the parent folder of LogPath. Create also makes any missing
            // folders above it, such as the year and month levels.
            if (file.Directory.Exists == false)
            {
                file.Directory.Create();
            }
            string logMessage = string.Format("{0:yyyy/MM/dd HH:mm:ss} {1}",
                DateTime.Now, message) + Environment.NewLine;

            File.AppendAllText(LogPath, logMessage, Encoding.Unicode);
        }

        public void SetLogPath(string logPath)
        {
            Console.Write("Logger : SetLogPath");
            LogPath = logPath;
        }
        public void SetLogSize(int logSize)
        {
            Console.Write("Logger : SetLogSize");
            this.logSize = logSize;
        }
    }
}
