using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    /// <summary>
    /// Builds one fixed environment when constructed and hands that same dictionary to every
    /// CommandLineUtility it creates. Later changes to the machine or process environment are not
    /// picked up.
    /// </summary>
    internal sealed class RabbitBatchScriptFactory
    {
        private readonly IReadOnlyDictionary<string, string> _environment;
        private readonly string _rabbitBinPath;
        private readonly string _rabbitConfigBatPath;

        private const string SystemRootVariableName = "SystemRoot";
        private const string SystemDriveVariableName = "SystemDrive";

        public RabbitBatchScriptFactory(Paths paths)
        {
            _rabbitBinPath = paths.RabbitBinPath;
            _rabbitConfigBatPath = paths.RabbitConfigBatPath;

            var environment = new Dictionary<string, string>();

            // Copy MACHINE environment variables.
            // This gives us a more deterministic way to set the environment for
            // our batch scripts. Copying the entire process environment is too
            // much, as it can contain variables that break the .bat files.
            foreach (DictionaryEntry machineVar in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
            {
                // Entries whose key or value is not a string are skipped, so the copy only ever
                // holds string pairs.
                if (machineVar.Key is string name &&
                    machineVar.Value is string value)
                {
                    environment.Add(name, value);
                }
            }

            // Copy the SystemRoot and SystemDrive environment variables from
            // the server process
            CopyFromProcessEnvironment(environment, SystemRootVariableName);
            // The process values override the machine copies. When the process lacks one of these
            // variables, the machine value is removed as well.
            CopyFromProcessEnvironment(environment, SystemDriveVariableName);

            // Delete those extra environment variables that we don't need
            environment.Remove("ERL_LIBS");

            // Add environment variables we need
            environment["ERLANG_HOME"] = paths.ErlangHome;
            // These are set after the copies and use the indexer, so they always replace any
            // machine-level value with the same name.
            environment["RABBITMQ_BASE"] = paths.RabbitMQBase;
            environment["RABBITMQ_CONF_ENV_FILE"] = paths.RabbitEnvBat;

            // Stored as read-only. Each CommandLineUtility makes its own copy of it.
            _environment = environment;
        }

        /// <summary>
        /// Create a CommandLineUtility object that can run rabbitmq-env.bat
        /// </summary>
        /// <returns>
        /// An initialized CommandLineUtility.
        /// </returns>
        public CommandLineUtility CreateCommandLineUtility()
        {
            return new CommandLineUtility(_rabbitConfigBatPath, _environment);
        }

        /// <summary>
        /// Create a CommandLineUtility object that can run a given RabbitMQ batch script
        /// from the <c>sbin</c> folder.
        /// </summary>
        /// <param name="batchScriptName">The name of the batch script to run.
        /// It doesn't need to include the .bat extension, but it can.
        /// Examples: <c>epmd</c> or <c>epmd.bat</c>.</param>
        /// <returns>
        /// An initialized CommandLineUtility.
        /// </returns>
        public CommandLineUtility CreateCommandLineUtility(string batchScriptName)
        {
            // Path.Combine returns batchScriptName unchanged when it is an absolute path, so the
            // sbin folder is ignored in that case.
            return new CommandLineUtility(Path.Combine(_rabbitBinPath, batchScriptName), _environment);
        }

        /// <summary>
        /// Sets the destination entry to the process value, or removes it when the process has no
        /// such variable. The batch scripts then never see a machine value that the process itself
        /// lacks.
        /// </summary>
        private static void CopyFromProcessEnvironment(Dictionary<string, string> destination, string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (value == null)
            {
                destination.Remove(name);
            }
            else
            {
                destination[name] = value;
            }
        }
    }
}
