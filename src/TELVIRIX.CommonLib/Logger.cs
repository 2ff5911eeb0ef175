/*
 * Appends timestamped messages to one log file when their level is within the configured one. The
 * levels are ordered from Disabled up to Verbose, so a message is written only when its level is
 * no higher than LoggerLevel. Success is written at Info level under its own label.
 */
using System;
using System.IO;

namespace TELVIRIX.CommonLib
{
    /// <summary>
    /// Writes TELVIRIX messages to the log file handed in by the configuration
    /// </summary>
    public static class Logger
    {
        public enum LoggerLevelOptions
        {
            Disabled,
            Error,
            Warning,
            Info,
            Verbose
        }

        /// <summary>
        /// Serializes appends from threads of this process so that lines from concurrent calls
        /// don't interleave.
        /// </summary>
        private static readonly object FileLock = new object();

        public static LoggerLevelOptions LoggerLevel { get; set; } = LoggerLevelOptions.Disabled;

        public static string LogFilePath { get; set; }

        public static void Error(string message) => Write(LoggerLevelOptions.Error, "ERROR", message);

        public static void Warning(string message) => Write(LoggerLevelOptions.Warning, "WARNING", message);

        public static void Info(string message) => Write(LoggerLevelOptions.Info, "INFO", message);

        public static void Success(string message) => Write(LoggerLevelOptions.Info, "SUCCESS", message);

        public static void Verbose(string message) => Write(LoggerLevelOptions.Verbose, "VERBOSE", message);

        private static void Write(LoggerLevelOptions level, string label, string message)
        {
            // With LoggerLevel at Warning, Error and Warning pass and Info, Success and Verbose
            // return here. With Disabled, every level is higher, so nothing is written; nothing is
            // written without a path either.
            if (level > LoggerLevel || string.IsNullOrEmpty(LogFilePath))
            {
                return;
            }

            lock (FileLock)
            {
                try
                {
                    // Creates the log folder on every write, so a folder removed after startup
                    // comes back.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{label}] {message}{Environment.NewLine}");
                }
                catch (Exception)
                {
                    // Logging never stops the operation being logged
                }
            }
        }
    }
}
