using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitPlugins
    {
        private const string BatName = "rabbitmq-plugins.bat";
        private const string EnabledPluginsFile = "enabled_plugins";

        private readonly RabbitEnvironment _env;
        private readonly CommandLineUtility _rabbitConfigBat;
        private readonly string _rabbitPluginBatPath;

        public RabbitPlugins(RabbitEnvironment environment, RabbitBatchScriptFactory factory)
        {
            _env = environment;
            _rabbitConfigBat = factory.CreateCommandLineUtility();
            _rabbitPluginBatPath = Path.Combine(environment.Paths.RabbitBinPath, BatName);
        }

        #region Plugins

        public void EnableRabbitMQManagement()
        {
            Logger.LogVerbose("Enabling RabbitMQ management...");
            // --offline only edits the enabled_plugins file, so this works whether or not the node
            // is running.
            var enableManagementCommand = CommandLineUtility.WrapBatchCommand(_rabbitPluginBatPath, $"enable rabbitmq_management --offline");

            _rabbitConfigBat.CallExe(enableManagementCommand, ExitCode.EnableRabbitMQManagementPluginFailed, ExitCode.EnableRabbitMQManagementPluginUnexpectedExitCode);
        }

        public void DeletePlugins()
        {
            Logger.LogVerbose("Removing enabled RabbitMQ plugins...");
            // Removing the file leaves no plugin enabled the next time the node starts. A missing
            // file is handled by TryDeleteFile.
            Utility.TryDeleteFile(Path.Combine(_env.Paths.RabbitMQBase, EnabledPluginsFile));
        }

        #endregion
    }
}
