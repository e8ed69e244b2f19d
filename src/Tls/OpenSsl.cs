/*
 * Drives an openssl executable to create self-signed certificates. GenerateSelfSignedCertAsync
 * merges machine names from DefaultAltNames with caller names and picks a common name. It then
 * writes an OpenSSL request config to a temp file and runs "openssl req -x509" with OPENSSL_CONF
 * pointing at that file. CallOpenSslAsync runs the process, feeds optional stdin, and turns a
 * non-zero exit or any failure into a CryptographicException. The certificate validator also calls
 * DefaultAltNames, so generation and validation agree on which names a certificate must carry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.Tls
{
    
    internal sealed class OpenSsl
    {
        /// <summary>
        /// Full path of the openssl executable, which is started directly rather than through the
        /// shell.
        /// </summary>
        private readonly string _exe;

        
        public OpenSsl(string pathToExe)
        {
            _exe = pathToExe;
        }

        
        /// <summary>
        /// Returns stdout only when useStdout is set, otherwise null. If both stdin and rawStdin
        /// are given, stdin wins and rawStdin is ignored.
        /// </summary>
        private async Task<string> CallOpenSslAsync(string args, string confPath = null, string stdin = null, byte[] rawStdin = null, bool useStdout = false)
        {
            using (var proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo(_exe, args)
                {
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = useStdout,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                
                // A given config path is exported as OPENSSL_CONF, replacing any inherited value,
                // so openssl reads its request settings from that file.
                if (confPath != null)
                {
                    if (proc.StartInfo.EnvironmentVariables.ContainsKey("OPENSSL_CONF"))
                    {
                        proc.StartInfo.EnvironmentVariables["OPENSSL_CONF"] = confPath;
                    }
                    else
                    {
                        proc.StartInfo.EnvironmentVariables.Add("OPENSSL_CONF", confPath);
                    }
                }

                try
                {
                    var exitTask = proc.RunAsync();
                    // The stderr and stdout reads start before stdin is written, so the child
                    // cannot stall on a full output pipe while input is still being sent.
                    var stderrTask = proc.StandardError.ReadToEndAsync();
                    var stdoutTask = useStdout ? proc.StandardOutput.ReadToEndAsync() : Task.FromResult<string>(null);

                    if (stdin != null)
                    {
                        await proc.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
                    }
                    else if (rawStdin != null)
                    {
                        await proc.StandardInput.BaseStream.WriteAsync(rawStdin, 0, rawStdin.Length).ConfigureAwait(false);
                    }

                    // Closing stdin signals end of input, so openssl does not wait for more when
                    // little or nothing was sent.
                    proc.StandardInput.Close();
                    await Task.WhenAll(stderrTask, stdoutTask, exitTask).ConfigureAwait(false);

                    // A non-zero exit raises stderr as the message. The catch below wraps that
                    // exception, so callers see it as the inner exception of the generic error.
                    if (proc.ExitCode != 0)
                    {
                        throw new System.Security.Cryptography.CryptographicException(stderrTask.Result.TrimEnd());
                    }

                    return stdoutTask.Result;
                }
                catch (Exception e)
                {
                    throw new System.Security.Cryptography.CryptographicException("There was an error running OpenSSL.", e);
                }
            }
        }

        
        /// <summary>
        /// Maps the hash setting to the openssl digest switch; an undefined enum value throws.
        /// </summary>
        private string FormatDigestArgument(CertificateParameters.HashAlgorithm hash)
        {
            switch (hash)
            {
                case CertificateParameters.HashAlgorithm.Sha1:
                    return "-sha1";
                case CertificateParameters.HashAlgorithm.Sha256:
                    return "-sha256";
                case CertificateParameters.HashAlgorithm.Sha512:
                    return "-sha512";
                default:
                    throw new ArgumentOutOfRangeException(nameof(hash));
            }
        }

        
        /// <summary>
        /// Lazy iterator, so the DNS lookups run on each enumeration, not at the call. Order: fully
        /// qualified name, host name if different, host name plus .local, machine name if it
        /// differs from both, then localhost. Example: FQDN host.lab, host name host, machine name
        /// HOST yield host.lab, host, host.local, localhost. HOST is dropped because it matches
        /// host ignoring case.
        /// </summary>
        public static IEnumerable<SubjectAltName> DefaultAltNames()
        {
            string hostName = null;
            string fullyQualifiedHostName = null;
            var machineName = Environment.MachineName;

            // Gets the fully qualified domain name if reverse DNS is properly
            // configured in the domain, otherwise it returns the NetBIOS/WINS
            // name. We'll still create SANs for the names if they are not
            // null/empty and not duplicates.
            try
            {
                // An empty name makes the lookup resolve the local machine. A SocketException
                // leaves the name null, and its SAN is skipped.
                fullyQualifiedHostName = Dns.GetHostEntry(string.Empty).HostName;
            }
            catch (SocketException)
            {
                // NOOP
            }

            if (!string.IsNullOrEmpty(fullyQualifiedHostName))
            {
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, fullyQualifiedHostName);
            }

            // Gets the hostname without domain suffix.
            try
            {
                hostName = Dns.GetHostName();
            }
            catch (SocketException)
            {
                // NOOP
            }

            if (!string.IsNullOrEmpty(hostName) &&
                !hostName.Equals(fullyQualifiedHostName, StringComparison.OrdinalIgnoreCase))
            {
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, hostName);
            }

            // The .local name is added whenever a host name was found, even if it duplicates the
            // FQDN check above.
            if (!string.IsNullOrEmpty(hostName))
            {
                // This would be the '.local' client look-up
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, hostName + ".local");
            }

            // Gets the windows name for the computer.
            // This may or may not be a valid DNS name.
            if (!string.IsNullOrEmpty(machineName) &&
                !machineName.Equals(hostName, StringComparison.OrdinalIgnoreCase) &&
                !machineName.Equals(fullyQualifiedHostName, StringComparison.OrdinalIgnoreCase))
            {
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, machineName);
            }

            // Yielded unconditionally, so the sequence is never empty and always holds at least
            // one DNS name.
            yield return new SubjectAltName(SubjectAltName.NameType.DnsName, "localhost");
        }

        
        /// <summary>
        /// Overrides the 365-day default with 3650 days and returns the parameters, so the caller
        /// can read the chosen common name.
        /// </summary>
        public async Task<CertificateParameters> GenerateSelfSignedCertAsync(string certPath, string keyPath, IEnumerable<SubjectAltName> extraSubjectAltNames)
        {
            var parameters = new CertificateParameters()
            {
                Bits = CertificateParameters.DefaultBits,
                DaysValid = 3650
            };

            // Duplicates are dropped with SubjectAltName.Equals, which compares type and exact
            // case-sensitive value. DefaultAltNames, by contrast, only drops case-insensitive
            // matches among its own names.
            foreach (var name in DefaultAltNames().Concat(extraSubjectAltNames))
            {
                if (!parameters.SubjectAltNames.Contains(name))
                {
                    parameters.SubjectAltNames.Add(name);
                }
            }

            // The common name is the first DNS-type SAN in list order. Default names precede extra
            // names, so with a resolvable FQDN the FQDN becomes the common name.
            parameters.CommonName = parameters.SubjectAltNames
                .Where(name => name.Type == SubjectAltName.NameType.DnsName)
                .Select(name => name.Value)
                .DefaultIfEmpty(Environment.MachineName)
                .First();

            try
            {
                await GenerateSelfSignedCertificateAsync(certPath, keyPath, parameters).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Wraps any failure, including openssl rejecting a malformed name, in a message
                // that points at the entered names.
                throw new System.Security.Cryptography.CryptographicException("Error generating certificate. Ensure the entered names are valid DNS names or IP addresses.", e);
            }
            return parameters;
        }

        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private async Task GenerateSelfSignedCertificateAsync(string certPath, string keyPath, CertificateParameters parameters)
        {
            // With 2048 bits, SHA-256 and 3650 days this produces req -x509 -newkey rsa:2048
            // -sha256 -nodes -out "cert" -keyout "key" -days 3650. The -nodes switch leaves the
            // private key unencrypted, and the quotes keep paths with spaces intact.
            var args = $"req -x509 -newkey rsa:{parameters.Bits:D} {FormatDigestArgument(parameters.Hash)} -nodes -out \"{certPath}\" -keyout \"{keyPath}\" -days {parameters.DaysValid:D}";
            await WithTempConfigFileAsync(async (tempPath, config) =>
            {
                // prompt = no makes openssl take the subject from the distinguished_name section
                // instead of asking for it. v3_ext must be the open section when the SAN block
                // follows, because its subjectAltName line has no header and joins whichever
                // section is open.
                await config.WriteLineAsync(string.Join(Environment.NewLine,
                    "[ req ]",
                    "distinguished_name = distinguished_name",
                    "x509_extensions = v3_ext",
                    "prompt = no",
                    "[ v3_ext ]",
                    "subjectKeyIdentifier = hash",
                    "authorityKeyIdentifier = keyid:always,issuer",
                    "basicConstraints = CA:TRUE"
                )).ConfigureAwait(false);

                // With no SANs, both the subjectAltName reference and the alt_names section are
                // left out.
                if (parameters.SubjectAltNames.Count > 0)
                {
                    await WriteSubjectAltNamesAsync(parameters.SubjectAltNames, config).ConfigureAwait(false);
                }

                await WriteSubjectAsync(parameters, config).ConfigureAwait(false);

                // The flush is required because the writer buffers and openssl reads the file
                // while it is still open. FileShare.Read on the file permits that read.
                await config.FlushAsync().ConfigureAwait(false);
                await CallOpenSslAsync(args, tempPath).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        
        /// <summary>
        /// Creates a uniquely named temp file, passes its path and a writer to the action, and
        /// deletes the file after the action finishes or throws. CreateNew fails rather than
        /// overwrite an existing file. created is set only after the open succeeds, so a failed
        /// open never deletes a file this call did not create. Delete errors are ignored.
        /// </summary>
        private static async Task WithTempConfigFileAsync(Func<string, TextWriter, Task> action)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var created = false;
            try
            {
                using (var configFile = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, true))
                {
                    created = true;
                    await action(tempPath, new StreamWriter(configFile)).ConfigureAwait(false);
                }
            }
            finally
            {
                if (created)
                {
                    try { File.Delete(tempPath); } catch { /* no op */ }
                }
            }
        }

        
        /// <summary>
        /// Writes the distinguished_name section, adding CN, O, OU, L, ST and C only when each
        /// value is non-empty. With only CommonName set to host.lab, the section is the header plus
        /// CN = host.lab.
        /// </summary>
        private static Task WriteSubjectAsync(CertificateParameters parameters, TextWriter config)
        {
            var configString = new System.Text.StringBuilder();
            configString.AppendLine("[ distinguished_name ]");
            if (!string.IsNullOrEmpty(parameters.CommonName))
            {
                configString.Append("CN = ");
                configString.AppendLine(parameters.CommonName);
            }

            if (!string.IsNullOrEmpty(parameters.Organization))
            {
                configString.Append("O = ");
                configString.AppendLine(parameters.Organization);
            }

            if (!string.IsNullOrEmpty(parameters.OrganizationalUnit))
            {
                configString.Append("OU = ");
                configString.AppendLine(parameters.OrganizationalUnit);
            }

            if (!string.IsNullOrEmpty(parameters.Locality))
            {
                configString.Append("L = ");
                configString.AppendLine(parameters.Locality);
            }

            if (!string.IsNullOrEmpty(parameters.State))
            {
                configString.Append("ST = ");
                configString.AppendLine(parameters.State);
            }

            if (!string.IsNullOrEmpty(parameters.Country))
            {
                configString.Append("C = ");
                configString.AppendLine(parameters.Country);
            }

            return config.WriteLineAsync(configString.ToString());
        }

        
        private static Task WriteSubjectAltNamesAsync(IEnumerable<SubjectAltName> names, TextWriter config)
        {
            var configString = new System.Text.StringBuilder();
            configString.AppendLine("subjectAltName = @alt_names");
            configString.AppendLine("[ alt_names ]");

            int dnsCount = 0, ipCount = 0;
            foreach (var name in names)
            {
                switch (name.Type)
                {
                    case SubjectAltName.NameType.DnsName:
                        ++dnsCount;
                        configString.Append("DNS.");
                        configString.Append(dnsCount);
                        configString.Append(" = ");
                        break;
                    case SubjectAltName.NameType.IpAddress:
                        ++ipCount;
                        configString.Append("IP.");
                        configString.Append(ipCount);
                        configString.Append(" = ");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(names), "a subjectAltName had an unknown Type");
                }

                configString.AppendLine(name.Value);
            }

            return config.WriteLineAsync(configString.ToString());
        }
    }
}
