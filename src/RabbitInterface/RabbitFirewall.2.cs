using NationalInstruments.RabbitMQConfig.Helpers;
using System.IO;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    /// <summary>
    /// Every netsh result is accepted. Firewall failures are logged in verbose mode only and never
    /// stop configuration.
    /// </summary>
    internal sealed class RabbitFirewall
    {
        private const string NetShExeName = "netsh.exe";

        private readonly RabbitEnvironment _env;
        private readonly CommandLineUtility _netSh;

        public RabbitFirewall(RabbitEnvironment environment)
        {
            _env = environment;

            // Because this checker always returns true, the invalid-return ExitCode passed to
            // CallExe is never used. Only a failure to launch netsh throws.
            _netSh = new CommandLineUtility(Path.Combine(System.Environment.SystemDirectory, NetShExeName), resultChecker: exec =>
            {
                if (exec.ExitCode != (int)ExitCode.Success)
                {
                    Logger.LogVerbose("  Ignoring error {0} returned by command", exec.ExitCode);
                }

                return true;
            });
        }

        public void CreateFirewallRule(int nodePort, int managementPort)
        {
            Logger.LogVerbose("Creating firewall rule...");
            // The rule is named after the service so that RemoveFirewallRule can find it by name.
            // Both ports go into one inbound TCP rule.
            var firewallCommand = $"advfirewall firewall add rule name=\"{_env.ServiceName}\" dir=in action=allow localport={nodePort},{managementPort} profile=any protocol=tcp enable=yes";
            _netSh.CallExe(firewallCommand, ExitCode.CreateFirewallRuleFailed, ExitCode.Success);
        }

        public void RemoveFirewallRule()
        {
            Logger.LogVerbose("Removing firewall rule...");
            // netsh deletes every rule with this name, including duplicates left by repeated runs.
            var firewallCommand = $"advfirewall firewall delete rule name=\"{_env.ServiceName}\"";
            _netSh.CallExe(firewallCommand, ExitCode.RemoveFirewallRuleFailed, ExitCode.Success);
        }
    }
}
