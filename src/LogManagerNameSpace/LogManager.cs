using System;
using System.IO;

namespace LogManagerNameSpace
{
    /// <summary>
    /// Appends timed lines to one log file in the program's folder. Pool threads and timers log
    /// at once, so writes are locked.
    /// </summary>
    public class LogManager
    {
        private static LogManager _instance;
        private static readonly object _lock = new object();
        public static LogManager Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) { _instance = new LogManager(); }
                    return _instance;
                }
            }
        }

        private readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuavilorSystemManager.log");

        public void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // A log that cannot be written must not stop the caller.
            }
        }
    }
}
