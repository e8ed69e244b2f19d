/*
 * Enables the management plugin by running rabbitmq-plugins.bat through the configuration script.
 * It undoes plugin choices by deleting the enabled_plugins file under RabbitMQBase.
 */
using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitPlugins
    {
        public RabbitPlugins(RabbitEnvironment environment, RabbitBatchScriptFactory factory)
        {
            _env = environment;
            _rabbitConfigBat = factory.CreateCommandLineUtility();
            _rabbitPluginBatPath = Path.Combine(environment.Paths.RabbitBinPath, BatName);
        }

        public void EnableRabbitMQManagement()
        {
            Logger.LogVerbose("Enabling RabbitMQ management...");
            // --offline records the plugin as enabled without contacting a running node, so this
            // works while the service is stopped.
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitPluginBatPath, "enable rabbitmq_management --offline");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.EnableRabbitMQManagementPluginFailed, ExitCode.EnableRabbitMQManagementPluginUnexpectedExitCode);
        }

        public void DeletePlugins()
        {
            Logger.LogVerbose("Removing enabled RabbitMQ plugins...");
            // Deleting this file clears the list of enabled plugins that the enable command
            // records.
            Utility.TryDeleteFile(Path.Combine(_env.Paths.RabbitMQBase, EnabledPluginsFile));
        }

        private const string BatName = "rabbitmq-plugins.bat";
        private const string EnabledPluginsFile = "enabled_plugins";

        private readonly RabbitEnvironment _env;
        private readonly CommandLineUtility _rabbitConfigBat;
        private readonly string _rabbitPluginBatPath;
    }
}
