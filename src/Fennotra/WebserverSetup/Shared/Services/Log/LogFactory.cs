/*
 * Creates a log that appends one line per message, stamped with local time. The log class is
 * private, so callers hold only the ILog interface.
 */
using System;
using System.IO;

namespace Fennotra.WebserverSetup.Shared.Services.Log
{
    public static class LogFactory
    {
        /// <summary>
        /// The log appends one time-stamped line per message to the given file.
        /// </summary>
        public static ILog Create(string logFileName)
        {
            return new FileLog(logFileName);
        }

        private class FileLog : ILog
        {
            private readonly object _sync = new object();

            public FileLog(string logFileName)
            {
                LogFileName = logFileName;
            }

            public string LogFileName { get; }

            public void Write(string message)
            {
                // The lock serializes writes through one instance so appends never interleave; two
                // instances on the same file do not share it.
                lock (_sync)
                {
                    // A missing file is created on the first write. An I/O error is not caught and
                    // reaches the caller.
                    File.AppendAllText(LogFileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
            }
        }
    }
}
