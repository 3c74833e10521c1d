using System;
using System.IO;

namespace Evritor.CommonServices
{
    /// <summary>
    /// Appends time-stamped lines to the upgrade log file beside the program.
    /// </summary>
    public static class LogManager
    {
        private static readonly object _lock = new object();
        private static readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpgradeUtility.log");

        public static void WriteMessage(string message)
        {
            lock (_lock)
            {
                File.AppendAllText(_logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// A line that asks the user to act; it is also written to the console.
        /// </summary>
        public static void ActionLog(string message)
        {
            WriteMessage("ACTION: " + message);
            Console.WriteLine(message);
        }

        public static void WriteErrorLog(string source, string method, Exception exception)
        {
            WriteMessage("ERROR in " + source + " " + method + ": " + exception);
        }
    }
}
