/*
 * Appends timestamped lines to a log file, one file a day, in the folder InitLogger was given.
 * Before InitLogger runs, lines go to a Logs folder beside the program.
 */
using System;
using System.IO;

namespace ULib
{
    public static class LOG
    {
        private static string LogDirectory = Path.Combine(AppContext.BaseDirectory, "Logs");
        private static readonly object LogObject = new object();

        public static void InitLogger(string directory)
        {
            LogDirectory = directory;
        }

        public static void AppendLog(string text)
        {
            lock (LogObject)
            {
                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, $"{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
                }
                catch
                {
                    // ログが書けない場合は無視する
                }
            }
        }
    }
}
