/*
 * Appends timestamped lines to a per-day file, Log/yyyyMMdd.log under the application folder. A
 * shared lock makes concurrent callers write one whole line at a time.
 */
using System;
using System.IO;

namespace WelviFen
{
    public static class GLog
    {
        private static readonly object mLock = new object();

        public static void WriteLog(string message)
        {
            lock (mLock)
            {
                try
                {
                    // AppendAllText does not create folders. If the Log folder is missing, the
                    // write throws and the empty catch drops the line.
                    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n");
                }
                catch
                {

                }
            }
        }
    }
}
