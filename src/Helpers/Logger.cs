using System;
using System.Diagnostics;

namespace NationalInstruments.RabbitMQConfig.Helpers
{
    internal static class Logger
    {
        /// <summary>
        /// Fixed event ID used for every entry. Entries are told apart by their category.
        /// </summary>
        private const int EventId = 5672; // RabbitMQ port number
        private const string LogSource = "NI RabbitMQ Config";
        private const string LogName = "Application";

        private static bool _verbose;

        /// <summary>
        /// Enables verbose logging if true.
        /// </summary>
        /// <param name="verbose">Whether to enable verbose logging.</param>
        public static void Configure(bool verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// Logs a horizontal rule for verbose sections.
        /// </summary>
        public static void LogVerboseSectionRule()
        {
            LogVerbose("--------------------------------------------------");
        }

        /// <summary>
        /// Logs a message to standard output.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogVerbose(string message)
        {
            if (_verbose)
                Console.WriteLine(message);
        }

        /// <summary>
        /// Logs a formatted message to standard output.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">The values to format.</param>
        public static void LogVerbose(string format, params object[] args)
        {
            if (_verbose)
                Console.WriteLine(format, args);
        }

        /// <summary>
        /// Logs an error message to standard error and the Windows event log.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="category">The event category; callers pass the exit code value.</param>
        /// <remarks>
        /// This method is intentionally private as it only exists to take
        /// advantage of the `ourExitCode` trick in the log.
        /// </remarks>
        private static void LogErrorBase(string message, short category)
        {
            // Written to stderr first, so the message survives even if event log access fails.
            Console.Error.WriteLine(message);

            try
            {
                // Creating an event source needs administrator rights. Any failure is caught below
                // and written to stderr instead.
                if (!EventLog.SourceExists(LogSource))
                {
                    EventLog.CreateEventSource(LogSource, LogName);
                }

                EventLog.WriteEntry(LogSource, message, EventLogEntryType.Error, EventId, category);
            }
            catch (Exception ex)
            {
                var logFailMessage =
                    $"Failed to log message:\n\n{message}\n\n" +
                    $"Log failure exception info:\n\n{ex}\n";
                Console.Error.WriteLine(logFailMessage);
            }
        }

        /// <summary>
        /// Logs an error message to standard error and the Windows event log
        /// tagged with the given ExitCode.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="ourExitCode">A unique exit code value.</param>
        public static void LogError(string message, int ourExitCode)
        {
            // The cast to short wraps values outside -32768..32767. For example, 70000 becomes
            // 4464 as the category, while the text keeps 70000.
            LogErrorBase($"{message}\n\n{LogSource} returning exit code: {ourExitCode}", (short)ourExitCode);
        }

        /// <summary>
        /// Logs an error message, using the fact that cast to short is applied to the ExitCode
        /// enumeration, which means that negative values can be utilized.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="ourExitCode">A unique exit code value.</param>
        /// <returns>The exit code value passed in, which can be returned by other methods.</returns>
        public static ExitCode LogError(string message, ExitCode ourExitCode)
        {
            LogError(message, (int)ourExitCode);
            return ourExitCode;
        }

        /// <summary>
        /// Logs an error message to standard error and the Windows event log.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogError(string message)
        {
            // Category 0 marks errors that carry no exit code.
            LogErrorBase(message, 0);
        }

        /// <summary>
        /// Logs an exception to standard error and the Windows event log.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="ex">The exception to include in the log.</param>
        public static void LogException(string message, Exception ex)
        {
            // Category 1 marks exceptions. It can be confused with an exit code whose value is 1.
            LogErrorBase($"{message}\n\nException info:\n\n{ex}", 1);
        }
    }
}
