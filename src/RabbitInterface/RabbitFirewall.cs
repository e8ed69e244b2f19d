/*
 * Adds and removes one inbound TCP firewall rule through netsh, named after the broker service so
 * that removal finds it by the same name. The netsh utility accepts every exit code and only logs
 * non-zero ones, so netsh errors never stop the installer. A failed launch or a timeout still
 * throws.
 */
using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitFirewall
    {
        public RabbitFirewall(RabbitEnvironment environment)
        {
            _env = environment;
            // With a null environment, netsh inherits this process's environment rather than the
            // broker environment.
            _netSh = new CommandLineUtility(Path.Combine(Paths.WindowsFolder(System.Environment.SystemDirectory), NetShExeName), null, LogAndContinueOnError);
        }

        public void CreateFirewallRule(int nodePort, int managementPort)
        {
            // Both ports go into one rule as a comma list, for example ports 100 and 200 give
            // localport=100,200.
            Logger.LogVerbose("Creating firewall rule...");
            // Ignore failures setting firewall rule
            _netSh.CallExe(
                              $"advfirewall firewall add rule name=\"{_env.ServiceName}\" dir=in action=allow localport={nodePort},{managementPort} profile=any protocol=tcp enable=yes",
                              ExitCode.CreateFirewallRuleFailed, ExitCode.Success);
        }

        public void RemoveFirewallRule()
        {
            Logger.LogVerbose("Removing firewall rule...");
            // Ignore failures setting firewall rule
            _netSh.CallExe("advfirewall firewall delete rule name=\"" + _env.ServiceName + "\"",
                              ExitCode.RemoveFirewallRuleFailed, ExitCode.Success);
        }

        private bool LogAndContinueOnError(CommandLineExecution exec)
        {
            if (exec.ExitCode != 0)
                Logger.LogVerbose("  Ignoring error {0} returned by command", exec.ExitCode);

            // Because this always returns true, the invalid-return code that callers pass is never
            // raised.
            return true;
        }

        private const string NetShExeName = "netsh.exe";

        private readonly RabbitEnvironment _env;
        private readonly CommandLineUtility _netSh;
    }
}
