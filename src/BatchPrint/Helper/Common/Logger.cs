/*
 * The program's log: one file a day, yyyyMMdd.log, in the Logs folder of the program's data
 * folder (named by LogInit), each line stamped with time and level. Writing never throws.
 */
using System;
using System.IO;

namespace Helper.Common
{
    public static class Logger
    {
        private static readonly object _gate = new object();
        private static string _logDir = Path.Combine(Path.GetTempPath(), "Logs");

        /// <summary>
        /// 日志写到 CommonApplicationData\公司\软件\Logs
        /// </summary>
        public static void LogInit(string company_name, string app_name)
        {
            _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company_name, app_name, "Logs");
        }

        public static void Trace(string message) => Write("TRACE", message);
        public static void Debug(string message) => Write("DEBUG", message);
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Fatal(string message) => Write("FATAL", message);

        public static void Error(string message, string source = null) =>
            Write("ERROR", source == null ? message : $"[{source}] {message}");

        private static void Write(string level, string message)
        {
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(_logDir);
                    File.AppendAllText(Path.Combine(_logDir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 写日志失败不影响程序运行
            }
        }
    }
}
