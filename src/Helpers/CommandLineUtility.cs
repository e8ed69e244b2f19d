/*
 * Runs external programs with redirected output, a timeout and an optional replacement
 * environment. It turns each result into either a CommandLineExecution or an ExitCodeException
 * carrying an installer exit code. The out-parameter CallExe does the launch, the reading and the
 * timeout handling. The two throwing overloads call it and judge the result: one with the
 * constructor's predicate, one with a per-call verifier such as FilterExitCodes builds. A
 * timed-out program is killed together with every descendant found through WMI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Text;

namespace NationalInstruments.RabbitMQConfig.Helpers
{
    internal sealed class CommandLineUtility
    {
        /// <summary>
        /// Used when a caller passes no timeout, since default(TimeSpan) is zero.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Construct a new command of a given path to an executable.
        /// </summary>
        /// <remarks>
        /// The optional resultChecker predicate fn that accepts the results of the CallExe method and
        /// produces true and false. True means the result was good and execution may continue as normal.
        /// False means that the operation has failed.
        ///
        /// The environment is a mapping of environment variables to be used when running the command. It replaces
        /// the environment of the currently executing program and is combined with any environment passed to CallExe.
        /// </remarks>
        public CommandLineUtility(string exePath, IReadOnlyDictionary<string, string> environment = null,
            Func<CommandLineExecution, bool> resultChecker = null)
        {
            _exePath = exePath;
            // Without a predicate, only exit code 0 counts as a good result.
            _resultChecker = resultChecker ?? (exec => exec.ExitCode == 0);

            if (environment != null)
            {
                // The entries are copied, so the caller's dictionary is not kept. With no
                // environment the field stays null, and the child inherits this process's
                // environment unless a call supplies one.
                _environment = new Dictionary<string, string>();
                foreach (var entry in environment)
                {
                    _environment.Add(entry.Key, entry.Value);
                }
            }
        }

        /// <summary>
        /// Map the to result of CallExe to an ExitCode value for use in installer error handling.
        /// </summary>
        /// <param name="failedCode">The error code to use if the exit code was not in allowed set.</param>
        /// <param name="allowedExitCodes">A set of codes that may be returned without issue.</param>
        /// <returns>Success, if the exit code of program is in allowed exit codes. Otherwise the value passed in failedCode.</returns>
        /// <remarks>
        /// This method produces a function that may be passed to CallExe.
        /// </remarks>
        public static Func<CommandLineExecution, ExitCode> FilterExitCodes(ExitCode failedCode,
            params int[] allowedExitCodes)
        {
            // For example, FilterExitCodes(X, 0, 1056) maps exit 0 or 1056 to Success and exit 5
            // to X. With no allowed codes, every result maps to failedCode.
            return
                exec =>
                    allowedExitCodes.Contains(exec.ExitCode) ? ExitCode.Success : failedCode;
        }

        /// <summary>
        /// Executes an external application with the supplied command line arguments and returns the exit code.
        /// </summary>
        /// <param name="args">A string containing the arguments to be passed to the application, or null to invoke the application with no arguments.</param>
        /// <param name="exitCode">Returns the exit code of the application.</param>
        /// <param name="standardOutput">Returns a string containing the standard output if the application produced any output.</param>
        /// <param name="standardError">Returns a string containing the standard error if the application produced any error output.</param>
        /// <param name="timeout">A TimeSpan instance that can be used to specify when the application should be killed if it has not completed. Specify null to use the default timeout (5 minutes).</param>
        /// <returns>True if the application execution completed successfuly, or false if the application timed out and was killed.</returns>
        public bool CallExe(string args, out int exitCode, out string standardOutput, out string standardError,
            TimeSpan timeout = default(TimeSpan), IReadOnlyDictionary<string, string> environment = null)
        {
            // Zero covers both the default argument and an explicit TimeSpan.Zero, so a zero
            // timeout cannot be requested.
            if (timeout == TimeSpan.Zero)
                timeout = DefaultTimeout;

            try
            {
                var standardOutputBuilder = new StringBuilder();
                var standardErrorBuilder = new StringBuilder();

                using (var process = Process.Start(CreateProcessInfo(args, environment)))
                {
                    // Treating a null process as an exception routes it to the catch below, where
                    // it is reported as a failed run.
                    if (process == null)
                    {
                        throw new InvalidOperationException("Expected to start new process");
                    }

                    // Both streams are drained in the background before waiting, so a child that
                    // fills a pipe buffer cannot stall and run into the timeout.
                    var readers = new[] { ConsumeReaderAsync(process.StandardOutput, standardOutputBuilder),
                        ConsumeReaderAsync(process.StandardError, standardErrorBuilder) };

                    // The cast truncates fractional milliseconds; the five-minute default becomes
                    // 300000.
                    if (process.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        // The output is read to its end before it is returned.
                        Task.WaitAll(readers);
                        standardError = standardErrorBuilder.ToString();
                        standardOutput = standardOutputBuilder.ToString();
                        exitCode = process.ExitCode;
                    }
                    else
                    {
                        // The whole tree is killed, because killing only the started process would
                        // leave the programs it launched running.
                        KillProcessAndChildren(process.Id);
                        // Waits with no limit for the killed process to finish, so ExitCode can be
                        // read.
                        process.WaitForExit();
                        standardError = standardErrorBuilder.ToString();
                        standardOutput = standardOutputBuilder.ToString();
                        exitCode = process.ExitCode;
                        // Output gathered up to the kill is still returned, but false marks the
                        // run as timed out.
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try lands here, including a missing executable or a WMI
                // failure during the kill. It is reported as a failed run with exit code -1 and
                // null output.
                Logger.LogException("Exception when trying to execute an application." +
                                    "\nApplication path:" +
                                    "\n\n" + _exePath + "\n\nApplication arguments:\n\n" + args, ex);
                exitCode = -1;
                standardOutput = null;
                standardError = null;
                return false;
            }

            // True only means the program finished in time; its exit code is not judged here.
            return true;
        }

        private ProcessStartInfo CreateProcessInfo(string args, IEnumerable<KeyValuePair<string, string>> environment)
        {
            // UseShellExecute must be false for output redirection and for EnvironmentVariables to
            // take effect. CreateNoWindow keeps console tools from opening a window.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = _exePath,
                Arguments = args,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Either source alone is used as is. With both, the per-call entries come after the
            // constructor's, so on a shared key the per-call value wins in the assignment below.
            // With neither, the child inherits this process's environment untouched.
            var applicableEnv = _environment == null ? environment : (environment == null ? _environment : _environment.Concat(environment));
            if (applicableEnv != null)
            {
                // Clearing first means the child sees only the listed variables and nothing
                // inherited from this process.
                processStartInfo.EnvironmentVariables.Clear();
                foreach (var entry in applicableEnv)
                {
                    processStartInfo.EnvironmentVariables[entry.Key] = entry.Value;
                }
            }

            return processStartInfo;
        }

        /// <summary>
        /// Execute the program given by the arguments passed and check the return code from the program.
        /// </summary>
        /// <param name="args">A string containing the arguments to be passed to the application, or null to invoke the application with no arguments.</param>
        /// <param name="failedExitCode">What installer code will be generated if the program fails to execute.</param>
        /// <param name="invalidReturnExitCode">What installer code will be generated if the program returns a non-zero error code.</param>
        public CommandLineExecution CallExe(string args, ExitCode failedExitCode, ExitCode invalidReturnExitCode)
        {
            int exitCode;
            string standardOutput;
            string standardError;
            // No timeout or environment is passed, so the five-minute default and only the
            // constructor's environment apply.
            if (!CallExe(args, out exitCode, out standardOutput, out standardError))
                throw new ExitCodeException(LogErrorExeFailed(args, failedExitCode));
            else
            {
                var exeResult = new CommandLineExecution(exitCode, standardOutput, standardError);
                // The constructor's predicate decides here; the netsh utility in RabbitFirewall,
                // for example, accepts every result.
                if (!_resultChecker(exeResult))
                    throw new ExitCodeException(LogErrorExeBadReturn(args, exitCode, standardOutput, standardError, invalidReturnExitCode));
                return exeResult;
            }
        }

        /// <summary>
        /// Execute the program given by the arguments passed and check the return code from the program.
        /// </summary>
        /// <param name="args">A string containing the arguments to be passed to the application, or null to invoke the application with no arguments.</param>
        /// <param name="failedExitCode">What installer code will be generated if the program fails to execute.</param>
        /// <param name="verifyResult">A predicate to confirm that the program result was acceptable.</param>
        public CommandLineExecution CallExe(string args, ExitCode failedExitCode,
            Func<CommandLineExecution, ExitCode> verifyResult)
        {
            int exitCode;
            string standardOutput;
            string standardError;
            if (!CallExe(args, out exitCode, out standardOutput, out standardError))
                throw new ExitCodeException(LogErrorExeFailed(args, failedExitCode));

            var exeResult = new CommandLineExecution(exitCode, standardOutput, standardError);
            // The constructor's predicate is not consulted here. The code the verifier returns
            // becomes the installer code that is thrown.
            var result = verifyResult(exeResult);
            if (result != ExitCode.Success)
                throw new ExitCodeException(LogErrorExeBadReturn(args, exitCode, standardOutput, standardError, result));

            return exeResult;
        }

        /// <summary>
        /// Helper to log a very standard command invocation failure.
        /// </summary>
        public void LogErrorExeFailed(string args, int ourExitCode)
        {
			Logger.LogError("Failed to execute application." +
                            "\nApplication path:" +
                            "\n\n" + _exePath + "\n\nApplication arguments:\n\n" + args, ourExitCode);
        }

        /// <summary>
        /// Helper to log a very standard command invocation failure.
        /// </summary>
        public ExitCode LogErrorExeFailed(string args, ExitCode ourExitCode)
        {
            // Returning the code lets callers build the ExitCodeException and log in a single
            // expression.
            LogErrorExeFailed(args, (int)ourExitCode);
            return ourExitCode;
        }

        public void LogErrorExeBadReturn(string args, int exeExitCode, string standardOutput, string standardError, int ourExitCode)
        {
            // The program's exit code and both output streams are included, so the log shows what
            // the program reported.
            Logger.LogError("Executed application returned an error." +
                            "\nApplication path:" +
                            "\n\n" + _exePath + "\n\nApplication arguments:\n\n" + args + $"\n\nApplication exit code:\n\n{exeExitCode}\n\nApplication stdout:\n\n{standardOutput}\n\nApplication stderr:\n\n{standardError}", ourExitCode);
        }

        public ExitCode LogErrorExeBadReturn(string args, int exeExitCode, string standardOutput, string standardError, ExitCode ourExitCode)
        {
            LogErrorExeBadReturn(args, exeExitCode, standardOutput, standardError, (int)ourExitCode);
            return ourExitCode;
        }

        /// <summary>
        /// Update the specified argument list with the batPath value, and escape the percent sign, which is needed for batch scripting
        /// </summary>
        /// <param name="batPath">The path to the bat</param>
        /// <param name="args">The arguments you want to pass to the bat</param>
        /// <returns>The appended commands</returns>
		public static string WrapBatchCommand(string batPath, string args)
        {
            // We want to escape the precentage sign, because it is a special character
            args = args.Replace("%", "%%");
            // Only args are escaped; the path is quoted but not escaped. For example,
            // ("C:\b\x.bat", "add_user u \"p%1\"") gives "\"C:\b\x.bat\" add_user u \"p%%1\"".
            return "\"" + batPath + "\" " + args;
        }

        // Helper to read a StreamReader a line by line
        private static async Task ConsumeReaderAsync(System.IO.TextReader reader, StringBuilder sb)
        {
            // ReadLineAsync yields null at end of stream, which ends the loop. AppendLine writes
            // each line back with Environment.NewLine, whatever line break the program used.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is string text)
            {
                sb.AppendLine(text);
            }
        }

		/// <summary>
		/// Recursively traverses the process hierarchy from the root to find all children and then kills them.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
		private static void KillProcessAndChildren(int pid)
        {
            // Children are found by ParentProcessID through WMI and killed depth first, so every
            // process is killed after all its descendants. Each parent's children are searched
            // while that parent is still alive.
            using (var searcher = new ManagementObjectSearcher
                ($"Select * From Win32_Process Where ParentProcessID={pid}"))
            using (var children = searcher.Get())
            {
                foreach (var element in children)
                {
                    using (element)
                        KillProcessAndChildren(Convert.ToInt32(element["ProcessID"]));
                }
            }

            try
            {
                // An ArgumentException means the process has already exited, so it is ignored.
                // Other failures propagate to the catch in CallExe.
                using (var process = Process.GetProcessById(pid))
                    process.Kill();
            }
            catch (ArgumentException) //e.g. not running
            {
            }
        }

        /// <summary>
        /// Null means no replacement environment was given to the constructor.
        /// </summary>
        private readonly Dictionary<string, string> _environment;
        private readonly Func<CommandLineExecution, bool> _resultChecker;
        private readonly string _exePath;
}
}
