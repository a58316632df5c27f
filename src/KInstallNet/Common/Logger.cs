/*
 * Writes timestamped installer log lines through one shared instance, echoing each line to the
 * console and appending it to a file whose path can be changed through LogFile. Both LogEvent
 * overloads end up in WriteLine.
 */
using System;
using System.IO;

namespace KInstallNet.Common
{
    /// <summary>
    /// The installer log: each line goes to the console and to KInstallNet.log in the temp folder.
    /// </summary>
    public sealed class Logger
    {
        private static readonly Logger instance = new Logger();
        /// <summary>
        /// One lock for the whole process, so the console output and the file output of concurrent
        /// callers keep the same order and no two lines interleave.
        /// </summary>
        private static readonly object padlock = new object();

        private Logger()
        {
            LogFile = Path.Combine(Path.GetTempPath(), "KInstallNet.log");
        }

        public static Logger Instance
        {
            get { return instance; }
        }

        public string LogFile { get; set; }

        public void LogEvent(string message)
        {
            WriteLine(message);
        }

        public void LogEvent(Exception e)
        {
            WriteLine(e.ToString());
        }

        public void WriteLine(string message)
        {
            // The stamp uses local time in year-month-day and 24-hour form.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
            lock (padlock)
            {
                Console.WriteLine(line);
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
