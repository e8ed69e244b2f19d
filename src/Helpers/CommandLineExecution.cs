namespace NationalInstruments.RabbitMQConfig.Helpers
{
    /// <summary>
    /// Exit code, standard output, and standard error, as logged by an executed
    /// command line application.
    /// Used as we are interested in passing these values up if needed.
    /// </summary>
    internal sealed class CommandLineExecution
    {
        /// <summary>
        /// The exit code, stdout and stderr captured by CommandLineUtility.CallExe.
        /// </summary>
        public CommandLineExecution(int exitCode, string output, string errorOutput)
        {
            ExitCode = exitCode;
            Output = output;
            ErrorOutput = errorOutput;
        }

        public int ExitCode { get; }

        public string Output { get; }

        public string ErrorOutput { get; }
    }
}
