using System;
using System.IO;

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Writes the log lines of one type.
    /// </summary>
    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    /// <summary>
    /// Hands out loggers that append to SupportAssistService.log in the folder of the service binary.
    /// </summary>
    public static class LogManager
    {
        private static readonly string _logPath = Path.Combine(Path.GetDirectoryName(typeof(LogManager).Assembly.Location), "SupportAssistService.log");
        private static readonly object _sync = new object();

        /// <summary>
        /// Returns a logger whose lines carry the name of the given type.
        /// </summary>
        public static ILogger GetLogger(Type type)
        {
            return new FileLogger(type.Name);
        }

        private class FileLogger : ILogger
        {
            private readonly string _typeName;

            public FileLogger(string typeName)
            {
                _typeName = typeName;
            }

            public void Info(string message) => Write("INFO", message);

            public void Warning(string message) => Write("WARNING", message);

            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                lock (_sync)
                {
                    File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_typeName} {message}{Environment.NewLine}");
                }
            }
        }
    }
}
