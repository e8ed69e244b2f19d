using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.RabbitMQConfig.Helpers
{
    /// <summary>
    /// Runs one executable with an optional fixed environment and a default result check. Each call
    /// starts a new process.
    /// </summary>
    internal sealed class CommandLineUtility
    {
        private readonly string _exePath;
        private readonly Dictionary<string, string> _environment;
        private readonly Func<CommandLineExecution, bool> _resultChecker;

        public CommandLineUtility(string exePath, IReadOnlyDictionary<string, string> environment = null, Func<CommandLineExecution, bool> resultChecker = null)
        {
            _exePath = exePath;
            // Without a checker, only exit code 0 counts as success for the two-ExitCode overload.
            _resultChecker = resultChecker ?? (exec => exec.ExitCode == 0 /*SUCCESS*/);

            if (environment != null)
            {
                // A copy is taken, so later changes to the caller's dictionary do not affect
                // launched processes. A null environment means the child inherits this process's
                // environment.
                _environment = new Dictionary<string, string>();

                foreach (var pair in environment)
                {
                    _environment.Add(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Create a function that maps one exit code to another.
        /// Each provided allowed code is mapped to a Success; all others to failedCode.
        /// </summary>
        /// <param name="failedCode">
        /// ExitCode value to map all unwanted values to.
        /// </param>
        /// <param name="allowedExitCodes">
        /// Values that will be treated as successful codes.
        /// All others will be assumed to indicate failure.
        /// </param>
        public static Func<CommandLineExecution, ExitCode> FilterExitCodes(ExitCode failedCode, params int[] allowedExitCodes)
        {
            // With no allowed codes, every result maps to failedCode.
            return exec => allowedExitCodes.Contains(exec.ExitCode) ? ExitCode.Success : failedCode;
        }

        static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Calls the exe the command line utility was configured with, passing <paramref name="args"/>
        /// </summary>
        /// <param name="args">
        /// Arguments to pass to the application.
        /// </param>
        /// <param name="exitCode">
        /// Exit code of the executed application. Only valid if execution succeeded (indicated by return value).
        /// </param>
        /// <param name="standardOutput">
        /// Captured stdout of the application.
        /// </param>
        /// <param name="standardError">
        /// Captured stderr of the application.
        /// </param>
        /// <param name="timeout">
        /// Maximum time to wait for the application to finish.
        /// </param>
        /// <param name="environment">
        /// Environment variables to set when running the application
        /// </param>
        /// <returns>
        /// Returns whether the application execution finished (not whether the
        /// return code indicated success).
        /// For example, returns false if Process.WaitForExit fails or if starting
        /// the application throws an exception.
        /// </returns>
        public bool CallExe(string args, out int exitCode, out string standardOutput, out string standardError,
            TimeSpan timeout = default(TimeSpan), IReadOnlyDictionary<string, string> environment = null)
        {
            // default(TimeSpan) is zero, so omitting the timeout gives five minutes.
            if (timeout == TimeSpan.Zero)
            {
                timeout = DefaultTimeout;
            }

            try
            {
                var standardOutputBuilder = new StringBuilder();
                var standardErrorBuilder = new StringBuilder();

                using (var proc = Process.Start(CreateProcessInfo(args, environment)))
                {
                    if (proc == null)
                    {
                        throw new InvalidOperationException($"Expected to start new process");
                    }

                    // Consume the streams independently so the application can freely write to the streams.
                    _ = ConsumeReaderAsync(proc.StandardOutput, standardOutputBuilder);
                    // Both pipes are drained concurrently. Otherwise a child that fills one pipe
                    // buffer would block and never exit. The tasks are intentionally not awaited.
                    _ = ConsumeReaderAsync(proc.StandardError, standardErrorBuilder);
                    
                    if (proc.WaitForExit((int) timeout.TotalMilliseconds))
                    {
                        standardError = standardErrorBuilder.ToString();
                        standardOutput = standardOutputBuilder.ToString();
                        exitCode = proc.ExitCode;
                    }
                    else
                    {
                        // Timeout occurred
                        KillProcessAndChildren(proc.Id);
                        // This wait has no timeout and relies on the kill having succeeded.
                        proc.WaitForExit();
                        standardError = standardErrorBuilder.ToString();
                        standardOutput = standardOutputBuilder.ToString();
                        exitCode = proc.ExitCode;
                        // A timeout reports false even though the exit code and output were filled
                        // in. The overloads below then treat it as a launch failure.
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("Exception when trying to execute an application.\n" +
                                    "Application path:\n\n" + _exePath + "\n" +
                                    "\nApplication arguments:\n\n" + args, ex);

                // Any exception, including failure to start, reports -1 and null output.
                exitCode = -1;
                standardOutput = null;
                standardError = null;
                return false;
            }
        }

        private ProcessStartInfo CreateProcessInfo(string args, IEnumerable<KeyValuePair<string, string>> environment)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = _exePath,
                Arguments = args,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            // The fixed environment comes first and the per-call entries follow. Because the
            // indexer below is used, a duplicate key takes the per-call value.
            var finalEnvironment = _environment == null
                ? environment
                : environment == null
                    ? _environment
                    : _environment.Concat(environment);

            if (finalEnvironment != null)
            {
                // Cleared so that the child sees only the listed variables and nothing inherited
                // from this process.
                processInfo.EnvironmentVariables.Clear();

                foreach (var env in finalEnvironment)
                {
                    processInfo.EnvironmentVariables[env.Key] = env.Value;
                }
            }

            return processInfo;
        }

        /// <summary>
        /// Throws failedExitCode when the process could not run or timed out. Throws
        /// invalidReturnExitCode when the constructor's checker rejects the result.
        /// </summary>
        public CommandLineExecution CallExe(string args, ExitCode failedExitCode, ExitCode invalidReturnExitCode)
        {
            if (!CallExe(args, out var exitCode, out var stdout, out var stderr))
            {
                throw new ExitCodeException(LogErrorExeFailed(args, failedExitCode));
            }
            var exec = new CommandLineExecution(exitCode, stdout, stderr);
            if (!_resultChecker(exec))
            {
                throw new ExitCodeException(LogErrorExeBadReturn(args, exitCode, stdout, stderr, invalidReturnExitCode));
            }
            return exec;
        }

        /// <summary>
        /// This overload ignores the constructor's checker. Instead, verifyResult picks the
        /// ExitCode, and anything other than Success throws with that code.
        /// </summary>
        public CommandLineExecution CallExe(string args, ExitCode failedExitCode, Func<CommandLineExecution, ExitCode> verifyResult)
        {
            if (!CallExe(args, out var exitCode, out var stdout, out var stderr))
            {
                throw new ExitCodeException(LogErrorExeFailed(args, failedExitCode));
            }
            var exec = new CommandLineExecution(exitCode, stdout, stderr);
            var ec = verifyResult(exec);
            if (ec != ExitCode.Success)
            {
                throw new ExitCodeException(LogErrorExeBadReturn(args, exitCode, stdout, stderr, ec));
            }
            return exec;
        }

        /// <summary>
        /// The code is passed on to Logger, which stores it truncated to a short as the event
        /// category.
        /// </summary>
        public void LogErrorExeFailed(string args, int ourExitCode)
        {
            Logger.LogError("Failed to execute application.\n" +
                            "Application path:\n\n" + _exePath + "\n" +
                            "\nApplication arguments:\n\n" + args,
                            ourExitCode);
        }

        public ExitCode LogErrorExeFailed(string args, ExitCode ourExitCode)
        {
            LogErrorExeFailed(args, (int) ourExitCode);
            return ourExitCode;
        }

        public void LogErrorExeBadReturn(string args, int exeExitCode, string standardOutput, string standardError, int ourExitCode)
        {
            Logger.LogError("Executed application returned an error.\n" +
                            "Application path:\n\n" + _exePath + "\n" +
                            "\nApplication arguments:\n\n" + args +
                            $"\n\nApplication exit code:\n\n{exeExitCode}" +
                            $"\n\nApplication stdout:\n\n{standardOutput}" +
                            $"\n\nApplication stderr:\n\n{standardError}",
                            ourExitCode);
        }

        public ExitCode LogErrorExeBadReturn(string args, int exeExitCode, string standardOutput, string standardError, ExitCode ourExitCode)
        {
            LogErrorExeBadReturn(args, exeExitCode, standardOutput, standardError, (int) ourExitCode);
            return ourExitCode;
        }

        /// <summary>
        /// Quotes the given batch file path and appends the arguments, escaping % characters.
        /// </summary>
        /// <param name="batPath">
        /// Path to the batch file.
        /// </param>
        /// <param name="args">
        /// Arguments to pass to the batch file.
        /// </param>
        /// <example>
        /// WrapBatchCommand(@"C:\Test Path\rabbitmq-service.bat", "install");
        /// // Result: "\"C:\Test Path\rabbitmq-service.bat\" install"
        /// </example>
        public static string WrapBatchCommand(string batPath, string args)
        {
            // Required for correct handling of args
            args = args.Replace("%", "%%");
            return $"\"{batPath}\" {args}";
        }

        private static async Task ConsumeReaderAsync(TextReader reader, StringBuilder sb)
        {
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                sb.AppendLine(line);
            }
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private static void KillProcessAndChildren(int pid)
        {
            // Cannot kill child processes with Process.GetChildProcesses up to .Net 4.6.2, so use a search query
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                $"Select * From Win32_Process Where ParentProcessID={pid}");
            
            foreach (ManagementObject mo in searcher.Get())
            {
                // Recursion is depth-first, so grandchildren are killed before their parents.
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
            }
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited.
                Process.GetProcessById(pid).Kill();
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }
        }
    }
}
