/*
 * Appends timestamped text lines to per-day log files in one folder, one file series per kind.
 * Writes from all threads are serialised by a single lock, and any I/O failure is swallowed so
 * logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace HEALER
{
    /// <summary>파일 로그 — C:\Healer\Log\ 아래 일자별 파일.</summary>
    public static class MyLog
    {
        const string LogDir = @"C:\Healer\Log";
        /// <summary>
        /// Serialises every write across all log kinds, so two threads never append to the same
        /// file at once.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>주문/매매/일반 로그 (MM_yyyyMMdd.log).</summary>
        public static void AddLogMM(string text) => Write("MM", text);

        /// <summary>통신/네트워크 로그 (net_yyyyMMdd.log).</summary>
        public static void WriteNetLog(string text) => Write("net", text);

        internal static void Write(string kind, string text)
        {
            // Read once so the file name and the line's timestamp always come from the same
            // instant, even across midnight.
            DateTime now = DateTime.Now;
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(LogDir);
                    // File name is kind, underscore, then the date as yyyyMMdd, so the kind
                    // "telegram" writes to telegram_yyyyMMdd.log.
                    File.AppendAllText(Path.Combine(LogDir, kind + "_" + now.ToString("yyyyMMdd") + ".log"),
                        now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }   // 로그 실패가 호출자를 멈추지 않게 한다
        }
    }
}
