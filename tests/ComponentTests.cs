/*
 * Tests the parts under the commands directly: the port search, the check of a certificate's
 * subject alternative names against openssl-generated certificates, loading, rewriting and
 * deleting the localhost settings file, the env.bat writer, and the helper that runs processes and
 * maps their exit codes. The tests that write under the Skyline tree borrow its path from
 * CommandTests and delete what they create, so the command tests find no leftovers. Failures are
 * checked through the ExitCode carried by ExitCodeException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NationalInstruments.RabbitMQConfig.Helpers;
using NationalInstruments.RabbitMQConfig.RabbitInterface;
using NationalInstruments.RabbitMQConfig.Tls;
using Xunit;

namespace NationalInstruments.RabbitMQConfig.Tests
{
    /// <summary>
    /// The parts that the commands rest on.
    /// </summary>
    public class ComponentTests
    {
        [Fact]
        public void PortRangeSkipsListenersAndFailsWhenNoneIsFree()
        {
            // Port 0 lets the system pick a free port, and the running listener keeps it taken.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var taken = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
                // With taken held, the search moves on to the next port: if taken is 40000 the
                // result is 40001.
                Assert.Equal(taken + 1, new PortRange(taken, (ushort)(taken + 5), taken).FindAvailablePort("test"));
                // The test expects this range to offer only the taken port, so the search fails
                // with FindAvailablePortError.
                var e = Assert.Throws<ExitCodeException>(() => new PortRange(taken, (ushort)(taken + 1)).FindAvailablePort("test"));
                Assert.Equal(ExitCode.FindAvailablePortError, e.ExitCode);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ValidatorNeedsEverySubjectAltName()
        {
            // A random directory keeps each run's certificate and key apart.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var cert = Path.Combine(Directory.CreateDirectory(dir).FullName, "a.cer");
            var openssl = new OpenSsl("/usr/bin/openssl");
            var extra = new[] { new SubjectAltName("10.1.2.3"), new SubjectAltName("broker.example") };
            openssl.GenerateSelfSignedCertAsync(cert, Path.Combine(dir, "a.key"), extra).Wait();
            var validator = new X509CertificateValidator();

            // Every requested name is in the certificate, so the check passes.
            Assert.True(validator.VerifyCertificateChain(cert, extra));
            // A subset of the certificate's names is enough.
            Assert.True(validator.VerifyCertificateChain(cert, new[] { new SubjectAltName(SubjectAltName.NameType.IpAddress, "10.1.2.3") }));
            // A single absent name makes the whole check fail.
            Assert.False(validator.VerifyCertificateChain(cert, new[] { new SubjectAltName("10.1.2.4") }));
            // Same text under the DNS type fails, so type and value must both match.
            Assert.False(validator.VerifyCertificateChain(cert, new[] { new SubjectAltName(SubjectAltName.NameType.DnsName, "10.1.2.3") }));
            // A key file is not a certificate; the validator answers false instead of throwing.
            Assert.False(validator.VerifyCertificateChain(Path.Combine(dir, "a.key"), null));
        }

        [Fact]
        public void LocalhostConfigurationFillsDefaultsAndRewritesTheFile()
        {
            // Same path as CommandTests.Settings.
            var file = CommandTests.Skyline + "/SkylineConfigurations/skyline_localhost.json";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file holds "a^b" as Password, yet the loaded Password is null; the user and
            // certificate path come from defaults.
            File.WriteAllText(file, "{\"Port\": 6000, \"Password\": \"a^b\", \"UseTls\": false, \"TlsServerName\": \"\"}");
            var configuration = new LocalhostConfiguration(new RabbitEnvironment());
            configuration.LoadConfigurations();

            Assert.Null(configuration.Password);
            Assert.Equal("niskyline", configuration.User);
            Assert.Equal(6000, configuration.Port);
            Assert.False(configuration.UseTls);
            Assert.Equal(string.Empty, configuration.TlsServerName);
            Assert.Equal(@"rabbitmq-server\rabbitmq-server.cer", configuration.CertPath);

            // Changing one field and reloading in a fresh instance shows that the rewrite keeps
            // the other values, such as Port 6000.
            configuration.TlsServerName = "host";
            configuration.WriteConfigurationFile();
            var again = new LocalhostConfiguration(new RabbitEnvironment());
            again.LoadConfigurations();
            Assert.Equal("host", again.TlsServerName);
            Assert.Equal(6000, again.Port);
            // The file is deleted before the malformed content is written.
            configuration.DeleteConfigurations();

            File.WriteAllText(file, "{ not json");
            // Malformed JSON surfaces as MessageBusConfigurationInvalid, not as a parser
            // exception.
            var e = Assert.Throws<ExitCodeException>(() => new LocalhostConfiguration(new RabbitEnvironment()).LoadConfigurations());
            Assert.Equal(ExitCode.MessageBusConfigurationInvalid, e.ExitCode);
            File.Delete(file);
        }

        [Fact]
        public void EnvBatchFileSetsTheBrokerVariables()
        {
            var env = new RabbitEnvironment();
            // Cookie1 must appear quoted after -setcookie in both the server and the ctl
            // arguments, each on its own @set line.
            env.WriteToEnvBatchFile("Cookie1", 25673);
            var lines = File.ReadAllLines(env.Paths.RabbitEnvBat);

            Assert.Contains("@set RABBITMQ_DIST_PORT=25673", lines);
            Assert.Contains("@set RABBITMQ_NODENAME=nisystemlink@localhost", lines);
            Assert.Contains("@set RABBITMQ_SERVICENAME=\"NI SystemLink Message Bus\"", lines);
            Assert.Contains("@set RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS=-setcookie \"Cookie1\"", lines);
            Assert.Contains("@set RABBITMQ_CTL_ERL_ARGS=-setcookie \"Cookie1\"", lines);
            Assert.Contains("@set RABBITMQ_BASE=" + env.Paths.RabbitMQBase, lines);
            // The file is removed so later tests start without it.
            File.Delete(env.Paths.RabbitEnvBat);
        }

        [Fact]
        public void CommandLineUtilityJudgesExitCodesAndEscapesPercent()
        {
            // Exit codes 0 and 69 count as Success; any other, such as 1, becomes
            // RabbitMQServiceWaitFailed.
            var filter = CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceWaitFailed, 0, 69);
            Assert.Equal(ExitCode.Success, filter(new CommandLineExecution(69, "", "")));
            Assert.Equal(ExitCode.RabbitMQServiceWaitFailed, filter(new CommandLineExecution(1, "", "")));
            // The batch path is quoted and each % is doubled, so "p%1%" reaches the batch file as
            // "p%%1%%" and is not expanded as a variable.
            Assert.Equal("\"/x/a.bat\" add_user u \"p%%1%%\"", CommandLineUtility.WrapBatchCommand("/x/a.bat", "add_user u \"p%1%\""));

            var sh = new CommandLineUtility("/bin/sh");
            // Output is the process's standard output, trailing newline included.
            Assert.Equal("hi" + Environment.NewLine, sh.CallExe("-c \"echo hi\"", ExitCode.EpmdKillFailed, ExitCode.ErlSrvSetFailed).Output);
            // A nonzero exit maps to the second ExitCode given, here ErlSrvSetFailed.
            var bad = Assert.Throws<ExitCodeException>(() => sh.CallExe("-c \"exit 3\"", ExitCode.EpmdKillFailed, ExitCode.ErlSrvSetFailed));
            Assert.Equal(ExitCode.ErlSrvSetFailed, bad.ExitCode);
            // An executable that cannot be started maps to the first ExitCode given,
            // EpmdKillFailed.
            var missing = Assert.Throws<ExitCodeException>(() => new CommandLineUtility("/nonexistent").CallExe("", ExitCode.EpmdKillFailed, ExitCode.ErlSrvSetFailed));
            Assert.Equal(ExitCode.EpmdKillFailed, missing.ExitCode);
        }
    }
}
