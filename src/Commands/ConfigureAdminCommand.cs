/*
 * Installs and configures a RabbitMQ node as a service in one pass. Run stops the broker and loads
 * or creates the localhost connection settings. It derives the distribution and management ports
 * from the node port, then writes the Erlang cookie and the broker config and makes sure a valid
 * certificate exists. Finally it recreates and starts the service, opens the firewall, and sets up
 * the virtual host and the user. The LocalhostConfiguration object is shared state for the whole
 * run: both the certificate step and the password generation can mark it for saving, so it is
 * written only after both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using NationalInstruments.RabbitMQConfig.Helpers;
using NationalInstruments.RabbitMQConfig.Tls;

namespace NationalInstruments.RabbitMQConfig.Commands
{
    internal sealed class ConfigureAdminCommand : RabbitMQConfigCommand
    {
        /// <summary>
        /// Number of characters in the generated Erlang cookie.
        /// </summary>
        private const int CookieLength = 20;
        /// <summary>
        /// Added to the node port to get the preferred distribution port, e.g. 5673 + 20000 =
        /// 25673; the management offset below gives 15673 for the same node port.
        /// </summary>
        private const int DistributionPortOffset = 20000;
        private const int ManagementInterfacePortOffset = 10000;

        public ConfigureAdminCommand(int? version) : base(version) { }

        public override void Run()
        {
            Logger.LogVerbose("Configuring RabbitMQ");
            Logger.LogVerboseSectionRule();

            SetEnvironment();
            // Stopped first, so the rewritten env file, config and service definition only take
            // effect when the service is started again further down.
            Service.StopRabbitMQ();
            // Loads the JSON settings; a port is chosen when none is stored, and a password is
            // generated when none is usable.
            var localhostConfiguration = CreateConfigurations();

            var certificate = new RabbitCertificate(Env, localhostConfiguration.CertPath);

            // Both ports are derived from the node port chosen by CreateConfigurations, so this
            // must come after it.
            var distributionPort = SelectDistributionPort(localhostConfiguration.Port);
            var managementInterfacePort = SelectManagementInterfacePort(localhostConfiguration.Port);

            CreateRabbitMQEnv(distributionPort);
            CreateRabbitMQConfig(certificate, localhostConfiguration.UseTls, localhostConfiguration.Port, managementInterfacePort);

            IEnumerable<SubjectAltName> subjectAltNames;
            // When the certificate does not validate, a new one is made for the returned subject
            // alternative names and installed. The name it returns becomes the TLS server name,
            // which marks the configuration for saving only if it differs.
            if (!certificate.ValidateCertificate(out subjectAltNames))
            {
                localhostConfiguration.TlsServerName = certificate.MakeCertificate(subjectAltNames);
                certificate.InstallCertificate();
            }

            Logger.LogVerboseSectionRule();
            Logger.LogVerbose("Configuring Service");
            Logger.LogVerboseSectionRule();

            // Only ExitCodeException is caught; a failed removal is logged and the service is
            // created anyway.
            try
            {
                Service.RemoveRabbitMQService();
            }
            catch (ExitCodeException)
            {
                Logger.LogVerbose(
                    "RabbitMQ service removal was unsuccessful. This can occur if the RabbitMQ service did not previously exist.");
            }

            // The service gets the config path without the ".config" suffix that
            // CreateRabbitMQConfig adds to the file it writes. It also gets the same distribution
            // port that went into the env batch file.
            Service.CreateRabbitMQService(new Dictionary<string, string>
            {
                { "APPDATA", string.Empty },
                { "RABBITMQ_BASE", Env.Paths.RabbitMQBase },
                { "RABBITMQ_CONFIG_FILE", Env.Paths.RabbitConfigFile },
                { "RABBITMQ_DIST_PORT", distributionPort.ToString(CultureInfo.InvariantCulture) },
                { "RABBITMQ_NODENAME", Env.NodeName },
            });

            // Enabled before the start; the management listener section in the config belongs to
            // this plugin.
            Plugins.EnableRabbitMQManagement();
            Service.StartRabbitMQ(true);

            Firewall.RemoveFirewallRule();
            Firewall.CreateFirewallRule(localhostConfiguration.Port, managementInterfacePort);

            // The default virtual host is added only when it is absent.
            if (!Control.CheckForDefaultVirtualHost())
            {
                Control.AddDefaultVirtualHost();
            }

            var user = localhostConfiguration.User;
            var password = localhostConfiguration.Password;

            // ChangeUserPassword follows AddUser, so the broker account ends up with the
            // configured password before that password is saved to the file.
            Control.AddUser(user, password);
            Control.ChangeUserPassword(user, password);

            // Writes only if something was generated, patched or changed; this comes after the
            // certificate step so that a new TLS server name is included.
            localhostConfiguration.WriteConfigurationFile();

            RecordManagementPort(managementInterfacePort);

            Control.SetUserTags(user);
            Control.SetPermissionsForUser(user);
            // The built-in guest account is deleted only after the configured user has its tags
            // and permissions.
            Control.DeleteUser("guest");

            Logger.LogVerboseSectionRule();
            Logger.LogVerbose("RabbitMQ configuration complete.");
        }

        /// <summary>
        /// Builds a random alphanumeric string by rejection sampling. With 62 characters,
        /// randMaxValue is 255 / 62 * 62 - 1 = 247, so only bytes 0 to 247 (four full cycles of 62)
        /// are used and every character is equally likely. Example: byte 200 gives 200 % 62 = 14,
        /// which is 'E'.
        /// </summary>
        [SuppressMessage("ReSharper", "StringIndexOfIsCultureSpecific.1", Justification = "Reviewed")]
        private static string GenerateErlangCookie(int length)
        {
            const string cookieCharSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

            var charCount = (byte)cookieCharSet.Length;
            var randMaxValue = byte.MaxValue / charCount * charCount - 1;

            var cookie = new StringBuilder(length);
            using (var rng = new RNGCryptoServiceProvider())
            {
                var randomNumber = new byte[length];
                rng.GetBytes(randomNumber);

                for (var i = 0; i < length; i++)
                {
                    // Rejected byte: refill just this slot and step i back, so the loop's i++
                    // examines the same index again.
                    if (randomNumber[i] > randMaxValue)
                    {
                        rng.GetBytes(randomNumber, i, 1);
                        i--;
                        continue;
                    }

                    cookie.Append(cookieCharSet[randomNumber[i] % cookieCharSet.Length]);
                }
            }

            return cookie.ToString();
        }

        private ushort SelectDistributionPort(ushort nodePort)
        {
            // The ushort cast keeps the low 16 bits, so a sum above 65535 wraps, e.g. 50000 +
            // 20000 = 70000 becomes 4464. PortRange then returns the port actually used.
            var requestedDistributionPort = (ushort)(nodePort + DistributionPortOffset);
            var ports = new PortRange(requestedDistributionPort);
            return ports.FindAvailablePort("distribution");
        }

        private ushort SelectManagementInterfacePort(ushort nodePort)
        {
            var requestedManagementInterfacePort = (ushort)(nodePort + ManagementInterfacePortOffset);
            var ports = new PortRange(requestedManagementInterfacePort);
            return ports.FindAvailablePort("management interface");
        }

        /// <summary>
        /// A fresh cookie is generated on every configure run and written, together with the
        /// distribution port, into the environment batch file.
        /// </summary>
        private void CreateRabbitMQEnv(ushort distributionPort)
        {
            var erlangCookie = GenerateErlangCookie(CookieLength);
            Env.WriteToEnvBatchFile(erlangCookie, distributionPort);
            Logger.LogVerbose("RabbitMQ environment created.");
        }

        /// <summary>
        /// Writes the broker config in Erlang term format, overwriting any previous file. With TLS
        /// and node port 5673, the rabbit section gets {tcp_listeners, []} and {ssl_listeners,
        /// [5673]}; without TLS it gets {tcp_listeners, [5673]}. ssl_options and the management SSL
        /// settings are written either way, so certificate paths are needed even when UseTls is
        /// false.
        /// </summary>
        private void CreateRabbitMQConfig(RabbitCertificate certificate, bool useTls, ushort nodePort, ushort managementPort)
        {
            // A backslash is an escape character inside Erlang strings, so Windows paths are
            // written with forward slashes.
            var certPath = certificate.CertPath.Replace('\\', '/');
            var keyPath = certificate.KeyPath.Replace('\\', '/');

            var rabbitmqConfigFile = Env.Paths.RabbitConfigFile + ".config";

            Directory.CreateDirectory(Path.GetDirectoryName(rabbitmqConfigFile));

            using (var configFile = new StreamWriter(rabbitmqConfigFile))
            {
                configFile.WriteLine("[");
                configFile.WriteLine("  {rabbit,");
                configFile.WriteLine("  [");
                configFile.WriteLine("    {log,");
                configFile.WriteLine("    [");
                configFile.WriteLine("      {file,");
                configFile.WriteLine("      [");
                configFile.WriteLine("        {size, 4194304},");
                configFile.WriteLine("        {count, 2}");
                configFile.WriteLine("      ]}");
                configFile.WriteLine("    ]},");
                if (useTls)
                {
                    configFile.WriteLine("    {tcp_listeners, []},");
                    // Doubled braces are literal braces in the interpolated string, giving e.g. "
                    // {ssl_listeners, [5673]},".
                    configFile.WriteLine($"    {{ssl_listeners, [{nodePort}]}},");
                }
                else
                {
                    configFile.WriteLine($"    {{tcp_listeners, [{nodePort}]}},");
                }
                configFile.WriteLine("    {ssl_options,");
                configFile.WriteLine("    [");
                configFile.WriteLine("      {certfile, \"" + certPath + "\"},");
                configFile.WriteLine("      {keyfile, \"" + keyPath + "\"},");
                // Clients are not asked for a certificate and may connect without one.
                configFile.WriteLine("      {verify, verify_none},");
                configFile.WriteLine("      {fail_if_no_peer_cert, false}");
                configFile.WriteLine("    ]},");
                configFile.WriteLine("    {vm_memory_calculation_strategy, erlang}");
                configFile.WriteLine("  ]},");
                configFile.WriteLine("  {rabbitmq_management,");
                configFile.WriteLine("  [");
                configFile.WriteLine("    {listener,");
                configFile.WriteLine("    [");
                configFile.WriteLine($"      {{port, {managementPort}}},");
                // The management listener always uses TLS, with the same certificate and key as
                // the broker.
                configFile.WriteLine("      {ssl, true},");
                configFile.WriteLine("      {ssl_opts,");
                configFile.WriteLine("      [");
                configFile.WriteLine("        {certfile, \"" + certPath + "\"},");
                configFile.WriteLine("        {keyfile, \"" + keyPath + "\"}");
                configFile.WriteLine("      ]}");
                configFile.WriteLine("    ]}");
                configFile.WriteLine("  ]}");
                configFile.WriteLine("].");
            }

            Logger.LogVerbose("RabbitMQ config created.");
        }

        /// <summary>
        /// Loads the settings. When no password is available (no file, a blank file, or a stored
        /// one containing '^'), it generates one. Assigning Password marks the configuration for
        /// saving.
        /// </summary>
        private LocalhostConfiguration CreateConfigurations()
        {
            var localhostConfiguration = new LocalhostConfiguration(Env);
            localhostConfiguration.LoadConfigurations();

            if (localhostConfiguration.Password == null)
            {
                // Generates 32 characters with at least 8 non-alphanumeric ones, then replaces '/',
                // '^' and '\' with '~'.
                localhostConfiguration.Password = Membership.GeneratePassword(32, 8);
                localhostConfiguration.Password = localhostConfiguration.Password.Replace("/", "~");
                localhostConfiguration.Password = localhostConfiguration.Password.Replace("^", "~");
                localhostConfiguration.Password = localhostConfiguration.Password.Replace("\\", "~");
                // The first character is replaced by a random letter or digit from this set, so
                // the password always starts with one; the other 31 generated characters are kept.
                const string firstCharSet = "01234567890ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
                char firstChar;
                using (var rng = new RNGCryptoServiceProvider())
                {
                    var randomBytes = new byte[4];
                    rng.GetBytes(randomBytes);
                    // Four random bytes read as a uint, reduced modulo the set length, give the
                    // index.
                    firstChar = firstCharSet[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)firstCharSet.Length)];
                }
                var passBuilder = new StringBuilder();
                passBuilder.Append(firstChar);
                passBuilder.Append(localhostConfiguration.Password.Substring(1));
                localhostConfiguration.Password = passBuilder.ToString();
            }

            return localhostConfiguration;
        }

        /// <summary>
        /// Stores the chosen management port through RabbitRegistry, which is disposed right after
        /// the write.
        /// </summary>
        private void RecordManagementPort(ushort managementPort)
        {
            Logger.LogVerbose("Recording management interface port...");
            using (var registry = new RabbitInterface.RabbitRegistry())
            {
                registry.WriteRegistryKey(managementPort);
            }
        }
    }
}
