/*
 * Base for every command. The constructor rejects unsupported versions, then builds the shared
 * RabbitEnvironment and the control, plugin, service and firewall helpers that subclasses use from
 * Run. Subclasses call SetEnvironment at the start of Run to change the working directory before
 * they use those helpers.
 */
using System;
using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;
using NationalInstruments.RabbitMQConfig.RabbitInterface;

namespace NationalInstruments.RabbitMQConfig.Commands
{
    internal abstract class RabbitMQConfigCommand
    {
        public const int CurrentVersion = 3;

        /// <summary>
        /// A null version means CurrentVersion, and the supported range is 3 through 3. LogError
        /// returns the exit code it logs, and that code becomes the thrown ExitCodeException's
        /// code.
        /// </summary>
        protected RabbitMQConfigCommand(int? version)
        {
            int versionNumber = version ?? CurrentVersion;

            var supportedRange = new VersionRange(3, 3);
            if (!supportedRange.IsInRange(versionNumber))
            {
                throw new ExitCodeException(Logger.LogError(
                    $"Command does not support version '{versionNumber}'. Supported versions: [{supportedRange.MinVersion}, {supportedRange.MaxVersion}]",
                    ExitCode.InvalidVersionSpecified));
            }

            Env = new RabbitEnvironment();
            LogEnvironment(Env);

            // One batch script factory is shared by control, plugins and service. Service also
            // receives Control, so Control is built first.
            var batchScriptFactory = new RabbitBatchScriptFactory(Env.Paths);

            Control = new RabbitControl(Env, batchScriptFactory);
            Plugins = new RabbitPlugins(Env, batchScriptFactory);
            Service = new RabbitService(Env, batchScriptFactory, Control);
            Firewall = new RabbitFirewall(Env);
        }

        public abstract void Run();

        protected RabbitEnvironment Env { get; }
        protected RabbitControl Control { get; }
        protected RabbitPlugins Plugins { get; }
        protected RabbitService Service { get; }
        protected RabbitFirewall Firewall { get; }

        /// <summary>
        /// Throws ExitCodeException with SetCurrentDirectoryFailed when the directory change fails;
        /// Main returns that code as the process exit code.
        /// </summary>
        protected void SetEnvironment()
        {
            if (TrySetCurrentDirectory() == false)
            {
                Logger.LogError("Could not set the current directory.", ExitCode.SetCurrentDirectoryFailed);
                throw new ExitCodeException(ExitCode.SetCurrentDirectoryFailed);
            }
        }

        /// <summary>
        /// Any exception from resolving or entering the Windows folder is logged and reported as
        /// false instead of propagating.
        /// </summary>
        private static bool TrySetCurrentDirectory()
        {
            try
            {
                Directory.SetCurrentDirectory(Paths.WindowsFolder(Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException("Exception when trying to set current directory.", e);
                return false;
            }
        }

        /// <summary>
        /// Logs the detected node, service name and paths inside a verbose section.
        /// </summary>
        private static void LogEnvironment(RabbitEnvironment env)
        {
            Logger.LogVerboseSectionRule();
            Logger.LogVerbose("Detected Environment");
            Logger.LogVerboseSectionRule();
            Logger.LogVerbose("Node: {0}", env.NodeName);
            Logger.LogVerbose("Service Name: {0}", env.ServiceName);
            Logger.LogVerbose("Erlang Home: {0}", env.Paths.ErlangHome);
            Logger.LogVerbose("Erts Bin: {0}", env.Paths.ErtsBinPath);
            Logger.LogVerbose("RabbitMQ Bin: {0}", env.Paths.RabbitBinPath);
            Logger.LogVerbose("RabbitMQ Config File: {0}", env.Paths.RabbitConfigFile);
            Logger.LogVerbose("RabbitMQ Env Batch File: {0}", env.Paths.RabbitEnvBat);
            Logger.LogVerbose("RabbitMQ Base: {0}", env.Paths.RabbitMQBase);
            Logger.LogVerboseSectionRule();
        }
    }
}
