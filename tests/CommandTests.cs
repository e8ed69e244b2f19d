/*
 * Runs each command end to end through the program's Main and checks its exit code along with what
 * it leaves behind: the settings file, the broker certificate and the broker's management API over
 * HTTPS on port 15673. All tests share one machine-wide tree under Skyline and one broker, so
 * parallel runs are turned off for the assembly, and every test that needs a configured broker
 * first runs configureAdmin itself instead of relying on test order. Login reads the password that
 * configureAdmin wrote into the settings file, so it only works after that command succeeds.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.RabbitMQConfig.Tests
{
    /// <summary>
    /// Each command through Program.Main, as the start command runs it: after stubs/setup, on the
    /// stand-ins of stubs/ and Debian's broker.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// ComponentTests reuses this root, which is why it is internal.
        /// </summary>
        internal const string Skyline = "/var/lib/rabbitmqconfig/ProgramData/Skyline";
        private const string Settings = Skyline + "/SkylineConfigurations/skyline_localhost.json";
        private const string Cert = Skyline + "/Certificates/rabbitmq-server/rabbitmq-server.cer";

        static CommandTests()
        {
            // BaseDirectory lies four levels below the directory that holds stubs, so this climbs
            // back up to it; SystemRoot then points at stubs/Windows, where the unconfigure test
            // finds netsh.exe.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(stubs, "Windows"));
        }

        /// <summary>
        /// Main's exit code comes back unchanged, so the tests compare it with ExitCode values cast
        /// to int.
        /// </summary>
        internal static int Run(params string[] args) => RabbitMQConfigProgram.Main(args);

        private static HttpStatusCode Login(string user, string path)
        {
            var settings = JObject.Parse(File.ReadAllText(Settings));
            // Accepting any server certificate keeps the login about credentials and API answers
            // only, not about the broker's certificate chain.
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }))
            {
                var auth = Encoding.UTF8.GetBytes(user + ":" + (string)settings["Password"]);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(auth));
                // Result blocks on the request, and an error status is returned rather than
                // thrown.
                return client.GetAsync("https://localhost:15673/api/" + path).Result.StatusCode;
            }
        }

        [Fact]
        public void ConfigureAdminLeavesAWorkingBrokerTwice()
        {
            // The second pass checks that configureAdmin can run over its own earlier result.
            for (var i = 0; i < 2; i++)
            {
                Assert.Equal(0, Run("configureAdmin"));
                Assert.Equal(HttpStatusCode.OK, Login("niskyline", "vhosts/%2F"));
                // A 404 for guest shows that configureAdmin left no guest user behind.
                Assert.Equal(HttpStatusCode.NotFound, Login("niskyline", "users/guest"));
            }
        }

        [Fact]
        public void RemoveUserDeletesTheUserAndAcceptsAMissingOne()
        {
            Assert.Equal(0, Run("configureAdmin"));
            Assert.Equal(0, Run("removeUser", "--user=niskyline"));
            Assert.Equal(HttpStatusCode.Unauthorized, Login("niskyline", "whoami"));
            // Removing the user again, with the dashed spelling of the command, must still exit
            // with 0.
            Assert.Equal(0, Run("--remove-user", "--user=niskyline"));
        }

        [Fact]
        public void VerifyCertificateKeepsAValidOneAndReplacesAMissingOne()
        {
            Assert.Equal(0, Run("configureAdmin"));
            var bytes = File.ReadAllBytes(Cert);
            Assert.Equal(0, Run("verifyCertificate"));
            // A certificate that already passes is kept byte for byte.
            Assert.Equal(bytes, File.ReadAllBytes(Cert));
            File.Delete(Cert);
            Assert.Equal(0, Run("verifyCertificate"));
            // Null asks for no extra subject names, only a certificate that passes the chain
            // check.
            Assert.True(new Tls.X509CertificateValidator().VerifyCertificateChain(Cert, null));
        }

        [Fact]
        public void UnconfigureAdminRemovesAllAndThenFailsWithTheLastCode()
        {
            void AssertAllRemoved()
            {
                Assert.False(File.Exists(Settings) || File.Exists(Cert) || File.Exists(Skyline + "/RabbitMQ/env.bat"));
                Assert.False(Directory.Exists(Skyline + "/RabbitMQ/db"));
            }
            Assert.Equal(0, Run("configureAdmin"));
            Assert.Equal(0, Run("unconfigureAdmin"));
            AssertAllRemoved();
            // Once everything is gone, the service removal fails and its code becomes the exit
            // code.
            Assert.Equal((int)ExitCode.RabbitMQServiceRemoveUnexpectedExitCode, Run("--unconfigure-admin"));

            // A failed step does not stop the steps after it.
            Assert.Equal(0, Run("configureAdmin"));
            // Moving netsh.exe out of SystemRoot makes the firewall rule step fail.
            var netsh = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "netsh.exe");
            File.Move(netsh, netsh + ".away");
            try
            {
                Assert.Equal((int)ExitCode.RemoveFirewallRuleFailed, Run("unconfigureAdmin"));
            }
            finally
            {
                // Restoring it in finally keeps netsh.exe in place for later tests, even when the
                // assertion fails.
                File.Move(netsh + ".away", netsh);
            }
            AssertAllRemoved();
        }

        /// <summary>
        /// Each row gives the expected code, then the arguments: none, two commands, or an unknown
        /// word give InvalidCommandSpecified; a missing, repeated or blank user and a version of 2
        /// or three are rejected with their own codes.
        /// </summary>
        [Theory]
        [InlineData(ExitCode.InvalidCommandSpecified)]
        [InlineData(ExitCode.InvalidCommandSpecified, "configureAdmin", "verifyCertificate")]
        [InlineData(ExitCode.InvalidCommandSpecified, "-v", "nonsense")]
        [InlineData(ExitCode.InvalidUserNameSpecified, "removeUser")]
        [InlineData(ExitCode.InvalidUserNameSpecified, "removeUser", "--user=a", "--user=b")]
        [InlineData(ExitCode.InvalidUserNameSpecified, "removeUser", "--user= ")]
        [InlineData(ExitCode.InvalidVersionSpecified, "configureAdmin", "--version=2")]
        [InlineData(ExitCode.InvalidVersionSpecified, "configureAdmin", "--version=three")]
        public void CommandLineRejectsBadInput(ExitCode expected, params string[] args)
        {
            Assert.Equal((int)expected, Run(args));
        }
    }
}
