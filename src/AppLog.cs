/*
 * Appends timestamped, levelled lines to one log file per local calendar day inside the incident
 * log folder. Every public method funnels into Write, which swallows all failures so that logging
 * never interrupts the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Alnoza.Warden
{
    /// <summary>
    /// 运行日志: 按天写入日志目录下的 3389warden-yyyyMMdd.log, 每行带时间与级别。
    /// 写日志失败不会抛出异常, 以免影响防护流程。
    /// </summary>
    public static class AppLog
    {
        private static readonly object _sync = new object();

        public static void Info(string message) { Write("INFO", message); }

        public static void Warn(string message) { Write("WARN", message); }

        public static void Error(string message) { Write("ERROR", message); }

        public static void Error(string message, Exception ex)
        {
            // The exception's ToString adds its type, message and stack trace after a colon; a
            // null exception logs the message alone.
            Write("ERROR", message + (ex == null ? "" : ": " + ex));
        }

        public static void Debug(string message) { Write("DEBUG", message); }

        private static void Write(string level, string message)
        {
            try
            {
                DateTime now = DateTime.Now;
                string dir = ProductInfo.IncidentLogDir;
                // Invariant culture keeps the file name digits and the line stamp independent of
                // the machine's locale settings.
                string path = Path.Combine(dir, "3389warden-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " [" + level + "] " + message + Environment.NewLine;
                // The lock serialises threads in this process so lines from concurrent calls are
                // not interleaved; it does not coordinate with other processes writing the same
                // file.
                lock (_sync)
                {
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(path, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
