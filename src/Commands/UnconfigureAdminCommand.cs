/*
 * Tears down a local RabbitMQ setup by running a fixed sequence of stop, remove and delete steps,
 * from stopping the broker through deleting its environment batch file. Each step goes through
 * CallAndMergeExitCode, which turns an ExitCodeException into a remembered code, so a failing step
 * does not stop the later ones. Once every step has run, the last failing code is thrown.
 */
using System;
using System.IO;
using NationalInstruments.RabbitMQConfig.Helpers;
using NationalInstruments.RabbitMQConfig.Tls;

namespace NationalInstruments.RabbitMQConfig.Commands
{
    
    internal sealed class UnconfigureAdminCommand : RabbitMQConfigCommand
    {
        
        public UnconfigureAdminCommand(int? version) : base(version) { }

        
        public override void Run()
        {
            Logger.LogVerbose("Unconfiguring RabbitMQ");
            Logger.LogVerboseSectionRule();

            var exit = ExitCode.Success;

            // Even if there are steps that fail we keep going.
            // We want to remove as much stuff as we can. But we still fail
            // with the last error code we encountered.
            exit = CallAndMergeExitCode(SetEnvironment, exit);
            exit = CallAndMergeExitCode(Service.StopRabbitMQ, exit);

            // The configuration is loaded before anything is deleted because its CertPath decides
            // which certificate and key files DeleteCertificate removes.
            var configuration = new LocalhostConfiguration(Env);
            exit = CallAndMergeExitCode(configuration.LoadConfigurations, exit);

            exit = CallAndMergeExitCode(Service.StopEpmd, exit);
            exit = CallAndMergeExitCode(Service.RemoveRabbitMQService, exit);

            exit = CallAndMergeExitCode(configuration.DeleteConfigurations, exit);
            exit = CallAndMergeExitCode(Firewall.RemoveFirewallRule, exit);

            var cert = new RabbitCertificate(Env, configuration.CertPath);
            exit = CallAndMergeExitCode(cert.DeleteCertificate, exit);

            exit = CallAndMergeExitCode(DeleteRabbitMQConfig, exit);
            exit = CallAndMergeExitCode(Plugins.DeletePlugins, exit);
            exit = CallAndMergeExitCode(DeleteDbDirectory, exit);
            exit = CallAndMergeExitCode(DeleteEnvironment, exit);

            Logger.LogVerboseSectionRule();
            Logger.LogVerbose("RabbitMQ unconfiguration complete.");

            // Reached only after every step has had its turn, so a failure early in the sequence
            // is reported here and not at the point it happened.
            if (exit != ExitCode.Success)
            {
                throw new ExitCodeException(exit);
            }
        }

        
        /// <summary>
        /// Only ExitCodeException is absorbed; any other exception escapes and skips the remaining
        /// steps. A successful action returns the incoming code unchanged, so an earlier failure
        /// survives later successes.
        /// </summary>
        private static ExitCode CallAndMergeExitCode(Action action, ExitCode currentExitCode)
        {
            try
            {
                action();
                return currentExitCode;
            }
            catch (ExitCodeException e)
            {
                return e.ExitCode;
            }
        }

        
        private void DeleteRabbitMQConfig()
        {
            Logger.LogVerbose("Deleting RabbitMQ configuration...");
            // The target is RabbitConfigFile with ".config" appended, not RabbitConfigFile itself.
            Utility.TryDeleteFile(Env.Paths.RabbitConfigFile + ".config");
        }

        
        private void DeleteDbDirectory()
        {
            Logger.LogVerbose("Deleting RabbitMQ DB...");
            Utility.TryDeleteDirectory(Path.Combine(Env.Paths.RabbitMQBase, "db"), true);
        }

        
        private void DeleteEnvironment()
        {
            Logger.LogVerbose("Deleting RabbitMQ environment...");
            Utility.TryDeleteFile(Env.Paths.RabbitEnvBat);
        }
    }
}
