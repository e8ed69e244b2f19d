using System.Collections.Generic;
using System.Linq;
using NationalInstruments.RabbitMQConfig.Helpers;
using System.IO;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitService
    {
        private const string BatName = "rabbitmq-service.bat";
        private const string EpmdExeName = "epmd.exe";
        private const string ErlServExeName = "erlsrv.exe";
        private const string NetExeName = "net.exe";
        private const string ScExeName = "sc.exe";

        /// <summary>
        /// Shown by Windows as the service description.
        /// </summary>
        private const string ServiceDescription = "AMQP message broker for NI software. If this service is stopped or disabled, "
                                                + "some NI programs and services will not function properly.";

        private readonly RabbitEnvironment _env;
        private readonly RabbitControl _rabbitCtl;
        private readonly string _rabbitServiceBatPath;

        private readonly CommandLineUtility _rabbitConfigBat;
        private readonly CommandLineUtility _epmd;
        private readonly CommandLineUtility _erlSrv;
        private readonly CommandLineUtility _net;
        private readonly CommandLineUtility _sc;

        public RabbitService(RabbitEnvironment environment, RabbitBatchScriptFactory factory, RabbitControl rabbitCtl)
        {
            _env = environment;
            _rabbitCtl = rabbitCtl;
            _rabbitServiceBatPath = Path.Combine(environment.Paths.RabbitBinPath, BatName);

            _rabbitConfigBat = factory.CreateCommandLineUtility();
            // These utilities get no environment dictionary, so they inherit this process's
            // environment unchanged.
            _epmd = new CommandLineUtility(Path.Combine(environment.Paths.ErtsBinPath, EpmdExeName));
            _erlSrv = new CommandLineUtility(Path.Combine(environment.Paths.ErtsBinPath, ErlServExeName));
            _net = new CommandLineUtility(Path.Combine(System.Environment.SystemDirectory, NetExeName));
            _sc = new CommandLineUtility(Path.Combine(System.Environment.SystemDirectory, ScExeName));
        }

        public void CreateRabbitMQService(IEnumerable<KeyValuePair<string, string>> environment)
        {
            Logger.LogVerbose("Creating RabbitMQ service...");

            Logger.LogVerbose("  Installing service...");
            var installCommand = CommandLineUtility.WrapBatchCommand(_rabbitServiceBatPath, "install");
            _rabbitConfigBat.CallExe(installCommand, ExitCode.RabbitMQServiceInstallFailed, ExitCode.RabbitMQServiceInstallUnexpectedExitCode);

            // NOTE: This must be run after rabbitmq-service install.
            Logger.LogVerbose("  Setting service description...");
            // sc can only set a description on a service that already exists, which is why install
            // must come first.
            var scCommand = $"description \"{_env.ServiceName}\" \"{ServiceDescription}\"";
            _sc.CallExe(scCommand, ExitCode.RabbitMQServiceDescriptionFailed, ExitCode.RabbitMQServiceDescriptionFailed);

            // NOTE: This must be run after rabbitmq-service install.
            Logger.LogVerbose("  Setting service environment...");
            // Each pair becomes -e "KEY=VALUE". An empty sequence sends set with no variables. A
            // value containing a double quote would break the quoting.
            var environmentVariables = string.Join(" ", environment.Select(pair => $"-e \"{pair.Key}={pair.Value}\""));

            var erlSrvCommand = $"set \"{_env.ServiceName}\" {environmentVariables}";
            _erlSrv.CallExe(erlSrvCommand, ExitCode.ErlSrvSetFailed, ExitCode.ErlSrvSetUnexpectedExitCode);
        }

        public void RemoveRabbitMQService()
        {
            Logger.LogVerbose("Removing RabbitMQ service...");
            var removeCommand = CommandLineUtility.WrapBatchCommand(_rabbitServiceBatPath, "remove");
            _rabbitConfigBat.CallExe(removeCommand, ExitCode.RabbitMQServiceRemoveFailed,
                ExitCode.RabbitMQServiceRemoveUnexpectedExitCode);
        }

        public void StopEpmd()
        {
            Logger.LogVerbose("Stopping Erlang port mapper daemon...");
            // The mapper always returns Success, so any epmd exit code is accepted. Only a failure
            // to launch or a timeout throws.
            _epmd.CallExe("-kill", ExitCode.EpmdKillFailed, _ => ExitCode.Success);
        }

        public void StartRabbitMQ(bool waitForStart = true)
        {
            Logger.LogVerbose("Starting RabbitMQ...");
            // sc start: Starts the service. There is a chance that the service has not stopped
            // yet if it was recently stopped, so we ignore ERROR_SERVICE_ALREADY_RUNNING.
            var scCommand = $"start \"{_env.ServiceName}\"";
            _sc.CallExe(scCommand, ExitCode.RabbitMQServiceStartFailed,
                CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceStartUnexpectedExitCode, 0 /*SUCCESS*/, 1056 /*ERROR_SERVICE_ALREADY_RUNNING*/));

            // This can take a while if it does something like a database schema migration.
            if (waitForStart)
            {
                // This blocks for up to MaxAwaitRetries attempts, each limited by the
                // CommandLineUtility timeout.
                _rabbitCtl.WaitForRabbitMQToStart();
            }
        }

        public void StopRabbitMQ()
        {
            Logger.LogVerbose("Stopping RabbitMQ...");
            // /y answers yes to the prompt about stopping dependent services, which would
            // otherwise hang the hidden process.
            var netCommand = $"stop \"{_env.ServiceName}\" /y";

            // This command can return exit code 2 if the service is already stopped,
            // which is the same as ERROR_SERVICE_NOT_ACTIVE.
            _net.CallExe(netCommand, ExitCode.RabbitMQServiceStopFailed,
                CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceStopFailed, 0 /*SUCCESS*/, 2 /*ERROR_SERVICE_NOT_ACTIVE*/));
        }
    }
}
