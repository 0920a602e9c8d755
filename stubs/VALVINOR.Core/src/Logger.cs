// Stand-in for the maker's core library VALVINOR.Core (not to be had outside the maker): the Logger that
// the diagnostics library calls. It writes each entry to a log file (<temp>/VALVINOR/<name>.log) and to Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace VALVINOR.Core
{
    public enum LoggingType
    {
        Debug,
        Information,
        Error
    }

    public class Logger
    {
        private static readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();
        private readonly object sync = new object();

        public string Name { get; private set; }

        /// <summary>The log file the entries go to.</summary>
        public string FilePath { get; private set; }

        private Logger(string name)
        {
            Name = name;
            string folder = Path.Combine(Path.GetTempPath(), "VALVINOR");
            FilePath = Path.Combine(folder, name + ".log");
        }

        public static Logger GetLogger(string name)
        {
            lock (loggers)
            {
                Logger logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(name);
                    loggers.Add(name, logger);
                }
                return logger;
            }
        }

        public void Write(string message, LoggingType type)
        {
            Write(message, null, type);
        }

        public void Write(string message, string detail, LoggingType type)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, type, Name, message,
                string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")");
            Trace.WriteLine(line);
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // the entry still went to Trace
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
