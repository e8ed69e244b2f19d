/*
 * Holds the fixed node name, the Paths and the service name read once from the registry in the
 * constructor. WriteToEnvBatchFile writes these, with a distribution port and cookie, as a batch
 * file of set commands for the RabbitMQ scripts.
 */
using System.IO;
using System.Text;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitEnvironment
    {
        
        /// <summary>
        /// Environment variable names used as the left side of each set line in the batch file.
        /// </summary>
        private const string ErlangHome = "ERLANG_HOME";
        private const string RabbitMQBase = "RABBITMQ_BASE";
        private const string RabbitMQConfigFile = "RABBITMQ_CONFIG_FILE";
        private const string RabbitMQDistPort = "RABBITMQ_DIST_PORT";
        private const string RabbitMQNodeName = "RABBITMQ_NODENAME";
        private const string RabbitMQServiceName = "RABBITMQ_SERVICENAME";
        private const string RabbitMQServerErlArgs = "RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS";
        private const string RabbitMQCtlErlArgs = "RABBITMQ_CTL_ERL_ARGS";
        private const string ErlSetCookieArg = "-setcookie";

        
        public RabbitEnvironment()
        {
            Paths = new Paths();
            NodeName = "nisystemlink@localhost";

            Logger.LogVerbose("Looking up service name in the registry...");
            using (var registry = new RabbitRegistry())
            {
                // Read the service name from the registry.
                ServiceName = registry.ReadServiceName();
            }
        }

        
        public string NodeName { get; }

        
        public Paths Paths { get; }

        
        public string ServiceName { get; }

        
        public void WriteToEnvBatchFile(string cookie, ushort distPort)
        {
            try
            {
                // Creates the batch file's folder first, so opening the file does not fail when
                // the folder does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.RabbitEnvBat));

                using (var fs = new FileStream(Paths.RabbitEnvBat, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, Encoding.Default))
                {
                    sw.WriteLine("@set {0}={1}", ErlangHome, Paths.ErlangHome);
                    sw.WriteLine("@set {0}={1}", RabbitMQBase, Paths.RabbitMQBase);
                    sw.WriteLine("@set {0}={1}", RabbitMQConfigFile, Paths.RabbitConfigFile);
                    sw.WriteLine("@set {0}={1}", RabbitMQDistPort, distPort);
                    sw.WriteLine("@set {0}={1}", RabbitMQNodeName, NodeName);
                    sw.WriteLine("@set {0}=\"{1}\"", RabbitMQServiceName, ServiceName);
                    sw.WriteLine("@set {0}={1} \"{2}\"", RabbitMQServerErlArgs, ErlSetCookieArg, cookie);
                    sw.WriteLine("@set {0}={1} \"{2}\"", RabbitMQCtlErlArgs, ErlSetCookieArg, cookie);
                }
            }
            catch (IOException e)
            {
                // An IOException is logged with the target path and rethrown as ExitCodeException
                // WriteEnvBatFailed, with the original as the inner exception.
                Logger.LogException("Unable to write RabbitMQ environment batch file: " + Paths.RabbitEnvBat, e);
                throw new ExitCodeException(ExitCode.WriteEnvBatFailed, inner: e);
            }
        }
    }
}
