/*
 * Builds one fixed environment for the broker's batch scripts and hands it to every
 * CommandLineUtility the factory creates. The constructor starts from the machine-level variables,
 * overlays SystemRoot and SystemDrive from the running process, drops ERL_LIBS and sets the Erlang
 * and RabbitMQ locations from Paths. CommandLineUtility clears the inherited environment whenever
 * one is given, so a child process started through these utilities sees only this set of
 * variables.
 */
using System.Collections.Generic;
using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitBatchScriptFactory
    {
        public RabbitBatchScriptFactory(Paths paths)
        {
            _rabbitBinPath = paths.RabbitBinPath;
            _rabbitConfigBatPath = paths.RabbitConfigBatPath;

            var environment = new Dictionary<string, string>();
            // Only machine-scope variables are read here, so user-scope and process-only variables
            // are absent unless copied below. Entries whose key or value is not a string are
            // skipped.
            foreach (var raw in System.Environment.GetEnvironmentVariables(System.EnvironmentVariableTarget.Machine))
            {
                if (!(raw is System.Collections.DictionaryEntry rawEntry)
                    || !(rawEntry.Key is string key)
                    || !(rawEntry.Value is string value))
                {
                    continue;
                }

                environment.Add(key, value);
            }

            // %SystemRoot% and %SystemDrive% are required by some utilities that we call.
            CopyFromProcessEnvironment(environment, SystemRootVariableName);
            CopyFromProcessEnvironment(environment, SystemDriveVariableName);

            // The value of ERL_LIBS (provided by the OPCserver8.1 installer) may cause our Erlang apps to fail with a DLL missing
            // error.  This behavior was observed in a number of other Erlang apps before.
            environment.Remove("ERL_LIBS");

            // Erlang paths are also necessary when calling RabbitMQ utilities.
            environment["ERLANG_HOME"] = paths.ErlangHome;
            environment["RABBITMQ_BASE"] = paths.RabbitMQBase;
            environment["RABBITMQ_CONF_ENV_FILE"] = paths.RabbitEnvBat;

            // The same dictionary goes to every utility this factory creates, and each utility
            // copies it into its own dictionary.
            _environment = environment;
        }

        /// <summary>
        /// The returned utility runs the configuration batch script itself. Callers such as
        /// RabbitControl pass the target script's path as the first argument, built with
        /// WrapBatchCommand.
        /// </summary>
        public CommandLineUtility CreateCommandLineUtility()
        {
            return new CommandLineUtility(_rabbitConfigBatPath, _environment);
        }

        /// <summary>
        /// Here the named script in the RabbitMQ bin folder is the executable. For example,
        /// "rabbitmq-plugins.bat" resolves to that file inside RabbitBinPath.
        /// </summary>
        public CommandLineUtility CreateCommandLineUtility(string batchScriptName)
        {
            return new CommandLineUtility(Path.Combine(_rabbitBinPath, batchScriptName), _environment);
        }

        // Since we define a custom environment for all the commandline utilities that we call, we want to make sure that
        // variables that say critical to local apps, get copied forward. Notably things like %SystemRoot%
        private static void CopyFromProcessEnvironment(Dictionary<string, string> destination, string name)
        {
            // GetEnvironmentVariable with no target reads the current process's environment, not
            // the machine scope read in the constructor.
            var value = System.Environment.GetEnvironmentVariable(name);
            // System environment has no such variable, we want to remove anything we may have copied from the session machine env.
            if (value == null)
            {
                destination.Remove(name);
                return;
            }

            destination[name] = value;
        }

        private const string SystemRootVariableName = "SystemRoot";
        private const string SystemDriveVariableName = "SystemDrive";

        private readonly IReadOnlyDictionary<string, string> _environment;
        private readonly string _rabbitBinPath;
        private readonly string _rabbitConfigBatPath;
    }
}
