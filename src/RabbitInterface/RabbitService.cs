/*
 * Installs, removes, starts and stops the broker's Windows service using rabbitmq-service.bat,
 * sc.exe, net.exe and the Erlang tools erlsrv.exe and epmd.exe. Only rabbitmq-service.bat runs
 * through the factory's configuration script with the broker environment. The other tools inherit
 * this process's environment and fail on any non-zero exit unless a call passes its own filter.
 * Creation installs the service, sets its description and then writes the given variables into it,
 * so the service must exist before the last two steps. StartRabbitMQ delegates the wait to the
 * shared RabbitControl.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitService
    {
        public RabbitService(RabbitEnvironment environment, RabbitBatchScriptFactory factory, RabbitControl rabbitCtl)
        {
            _env = environment;
            _rabbitCtl = rabbitCtl;
            _rabbitServiceBatPath = Path.Combine(environment.Paths.RabbitBinPath, BatName);
            _rabbitConfigBat = factory.CreateCommandLineUtility();

            // With no environment and no checker, epmd runs in this process's environment and the
            // default check expects exit code 0.
            _epmd = new CommandLineUtility(Path.Combine(environment.Paths.ErtsBinPath, EpmdExeName));

            _erlSrv = new CommandLineUtility(Path.Combine(environment.Paths.ErtsBinPath, ErlServExeName));

            var sysDir = Paths.WindowsFolder(System.Environment.SystemDirectory);
            _net = new CommandLineUtility(Path.Combine(sysDir, NetExeName));
            _sc = new CommandLineUtility(Path.Combine(sysDir, ScExeName));
        }

        public void CreateRabbitMQService(IEnumerable<KeyValuePair<string, string>> environment)
        {
            Logger.LogVerbose("Creating RabbitMQ service...");

            Logger.LogVerbose("  Installing service...");
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitServiceBatPath, "install");
            _rabbitConfigBat
                        .CallExe(cmdLine, ExitCode.RabbitMQServiceInstallFailed,
                                 ExitCode.RabbitMQServiceInstallUnexpectedExitCode);

            Logger.LogVerbose("  Setting service description...");
            _sc.CallExe(
                         $"description \"{_env.ServiceName}\" \"{ServiceDescription}\"",
                         ExitCode.RabbitMQServiceDescriptionFailed, ExitCode.RabbitMQServiceDescriptionFailed);

            Logger.LogVerbose("  Setting service environment...");
            // Each pair becomes one quoted -e switch, for example {A=1, B=x y} gives -e "A=1" -e
            // "B=x y". An empty sequence leaves only the set command and the service name.
            var serviceEnv = string.Join(" ", environment.Select(pair => $"-e \"{pair.Key}={pair.Value}\""));
            // erlsrv addresses the service by the same name that sc used, taken from the
            // environment object.
            _erlSrv.CallExe($"set \"{_env.ServiceName}\" {serviceEnv}", ExitCode.ErlSrvSetFailed, ExitCode.ErlSrvSetUnexpectedExitCode);
        }

        public void RemoveRabbitMQService()
        {
            Logger.LogVerbose("Removing RabbitMQ service...");

            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitServiceBatPath, "remove");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQServiceRemoveFailed,
                    ExitCode.RabbitMQServiceRemoveUnexpectedExitCode);

            // Registry cleanup runs only after remove succeeded, because a failed remove throws
            // first.
            RemoveMessageBusServiceRegistryKeys();
        }

        public void StopEpmd()
        {
            Logger.LogVerbose("Stopping Erlang port mapper daemon...");
            // The verifier returns Success for every exit code, so epmd's result is never an
            // error. Only a failed launch or a timeout throws.
            _epmd.CallExe("-kill", ExitCode.EpmdKillFailed, _ => ExitCode.Success);
        }

        public void StartRabbitMQ(bool waitForStart = true)
        {
            Logger.LogVerbose("Starting RabbitMQ...");
            // "1056" means, "An instance of the service is already running."
            _sc.CallExe(
                         $"start \"{_env.ServiceName}\"",
                         ExitCode.RabbitMQServiceStartFailed,
                         CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceStartUnexpectedExitCode, 0, 1056));

			// With waitForStart false, the method returns as soon as sc accepts the start request,
			// before the broker is confirmed up.
			if (waitForStart)
			{
				_rabbitCtl.WaitForRabbitMQToStart();
			}
        }

		public void StopRabbitMQ()
        {
            // /y answers yes to net's prompt about stopping dependent services, so the command
            // does not wait for input.
            Logger.LogVerbose("Stopping RabbitMQ...");

            // "2" means, "The specified service does not exist as an installed service."
            _net.CallExe(
                         $"stop \"{_env.ServiceName}\" /y",
                         ExitCode.RabbitMQServiceStopFailed,
                         CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceStopFailed, 0, 2));
        }

        private void RemoveMessageBusServiceRegistryKeys()
        {
            // OpenSubKey returns null for a missing key, which the ?. skips. DeleteSubKey with
            // false does not throw when the subkey is already gone, so this cleanup can run
            // repeatedly.
            using (var key = Registry.LocalMachine.OpenSubKey(ServiceRegistrySubKeyName, true))
            {
                key?.DeleteSubKey(MessageBusServiceSubKeyName, false);
            }

            // The same subkey name is also removed under the Erlang service-manager key.
            using (var key = Registry.LocalMachine.OpenSubKey(MessageBusErlangSubKeyName, true))
            {
                key?.DeleteSubKey(MessageBusServiceSubKeyName, false);
            }
        }

        private const string BatName = "rabbitmq-service.bat";
        private const string EpmdExeName = "epmd.exe";
        private const string ErlServExeName = "erlsrv.exe";
        private const string NetExeName = "net.exe";
        private const string ScExeName = "sc.exe";

        private const string ServiceDescription =
                   "AMQP message broker for Contoso software. If this service is stopped or disabled, some Contoso programs and services will not function properly.";

        // Paths used for message bus uninstall cleanup
        private const string ServiceRegistrySubKeyName = @"SYSTEM\CurrentControlSet\Services";
        private const string MessageBusErlangSubKeyName = @"SOFTWARE\Ericsson\Erlang\ErlSrv\1.1";
        private const string MessageBusServiceSubKeyName = "NI SystemLink Message Bus";

        private readonly RabbitEnvironment _env;
        private readonly RabbitControl _rabbitCtl;
        private readonly string _rabbitServiceBatPath;
        private readonly CommandLineUtility _rabbitConfigBat;
        private readonly CommandLineUtility _epmd;
        private readonly CommandLineUtility _erlSrv;
        private readonly CommandLineUtility _net;
        private readonly CommandLineUtility _sc;
    }
}
