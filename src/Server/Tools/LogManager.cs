/*
 * Appends timestamped lines to one file per log type per local day, in a Logs folder under the
 * application base directory. Entries of type Ignore are dropped before any file work is done. Any
 * failure is swallowed, so a write error loses the line instead of reaching the caller.
 */
using System;
using System.IO;

namespace Server.Tools
{
    /// <summary>
    /// 日志: Logs/{类型}_{日期}.log, 站点目录下
    /// </summary>
    public class LogManager
    {
        /// <summary>
        /// This is a static lock shared by every call in the AppDomain. Other processes writing the
        /// same file are not coordinated by it.
        /// </summary>
        private static object Mutex = new object();

        public static void WriteLog(LogTypes logType, string logMsg)
        {
            if (logType == LogTypes.Ignore)
            {
                return;
            }
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // The file name uses local time, so a new file starts at local midnight.
                string file = Path.Combine(dir, logType + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (Mutex)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + logMsg + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void WriteException(string exceptionMsg)
        {
            WriteLog(LogTypes.Error, exceptionMsg);
        }
    }
}
