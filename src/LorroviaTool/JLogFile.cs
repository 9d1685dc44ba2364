/*
 * Each call opens Log.txt, appends one line holding the local time with milliseconds and the
 * message, and closes it; the lock stops calls within this process from writing at the same time.
 */
using System;
using System.IO;

namespace LorroviaTool
{
    /// <summary>
    /// 日志文件: 程序目录下的 Log.txt
    /// </summary>
    public static class JLogFile
    {
        private static readonly object m_Lock = new object();

        public static void Log(string strMsg)
        {
            lock (m_Lock)
            {
                string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
                File.AppendAllText(strFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strMsg + Environment.NewLine);
            }
        }
    }
}
