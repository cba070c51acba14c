using System;
using System.IO;

namespace Common.Logger
{
    /// <summary>
    /// Appends entries to one file per day in the given log folder, which is created if needed.
    /// </summary>
    public class FileLogger : ILogger
    {
        private readonly string _logFolderPath;

        public FileLogger(string logFolderPath)
        {
            _logFolderPath = logFolderPath;
            Directory.CreateDirectory(logFolderPath);
        }

        public void Log(LoggerMessageTypes type, string message = null, Guid? id = null, DateTime? date = null, Exception exception = null)
        {
            string line = $"{(date ?? DateTime.UtcNow):o} [{type}]" + (id.HasValue ? $" ({id})" : "")
                + (message != null ? " " + message : "") + (exception != null ? Environment.NewLine + exception : "");
            lock (this)
                File.AppendAllText(Path.Combine(_logFolderPath, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log"),
                    line + Environment.NewLine);
        }
    }
}
