/*
 * Generates and converts X.509 certificates and keys by running an external openssl executable
 * with command lines built from the arguments. Each operation builds an argument string and passes
 * it to CallOpenSsl, which runs one process, feeds it optional stdin, and turns a non-zero exit
 * into a CryptographicException that carries the process's stderr text. The two generation methods
 * first write a temporary config file through WithTempConfigFile, filling it with
 * WriteSubjectAltNamesAsync and WriteSubjectAsync, and point openssl at it via OPENSSL_CONF.
 * DefaultAltNames supplies this machine's host names, which DoGenerateSelfSignedCert puts into new
 * certificates and which the chain validator requires in any certificate it accepts.
 */
namespace NationalInstruments.RabbitMQConfig
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    internal class OpenSsl : ICertificateGenerator
    {
        private const string SelfSignedOrganizationalUnit = "Self Signed Root";
        private const string SelfSignedSuffix = "-self-signed";

        private readonly string _exe;

        /// <summary>
        /// The path is stored as given and is only used when a process is started.
        /// </summary>
        public OpenSsl(string pathToExe)
        {
            _exe = pathToExe;
        }

        /// <summary>
        /// Returns stdout only when useStdout is true, otherwise null. If both stdin and rawStdin
        /// are given, only stdin is written. Any failure, including a non-zero exit code, is
        /// rethrown as a CryptographicException wrapping the original exception.
        /// </summary>
        private async Task<string> CallOpenSsl(string args, string confPath = null, string stdin = null, byte[] rawStdin = null, bool useStdout = false)
        {
            using (var proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo(_exe, args)
                {
                    RedirectStandardError = true,
                    RedirectStandardOutput = useStdout,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // openssl reads its configuration file from the OPENSSL_CONF environment variable,
                // so the child process gets the temporary config path this way while this
                // process's own environment is left unchanged.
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
                    // The process is started first, because its redirected streams can only be
                    // read after it starts; stderr (and stdout when requested) is then read
                    // concurrently with the writes so a full output pipe cannot stall the child
                    // while input is still being written.
                    var exitTask = proc.RunAsync();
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
                    // Closing stdin signals end of input, so commands that read a password or DER
                    // data from stdin can finish; it is closed even when nothing was written.
                    proc.StandardInput.Close();

                    await Task.WhenAll(new[] { stderrTask, stdoutTask, exitTask }).ConfigureAwait(false);

                    // The exit code is checked only after both streams are fully read and the
                    // process has exited, so the stderr text in the exception is complete.
                    if (proc.ExitCode != 0)
                    {
                        throw new Exception(stderrTask.Result.TrimEnd());
                    }

                    return stdoutTask.Result;
                }
                catch (Exception e)
                {
                    throw new CryptographicException("There was an error running OpenSSL.", e);
                }
            }
        }

        /// <summary>
        /// Maps the hash choice to the openssl digest flag, so Sha256 gives "-sha256". Any value
        /// outside the three enum members throws ArgumentOutOfRangeException.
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
        /// Yields this machine's DNS names in a fixed order: the fully qualified name, the short
        /// host name if it differs, the host name with ".local", the machine name if it matches
        /// neither, then "localhost". For host "box", FQDN "box.lan" and machine name "BOX" the
        /// result is box.lan, box, box.local, localhost, because BOX equals box when case is
        /// ignored. As an iterator it performs the DNS lookups again each time it is enumerated,
        /// and a failed lookup just drops that name.
        /// </summary>
        public static IEnumerable<SubjectAltName> DefaultAltNames()
        {
            // Populate subject alt names with DNS names
            string hostName = null, fqHostName = null;
            IPHostEntry entry = null;
            string machineName = Environment.MachineName;
            try
            {
                // Use an empty string to resolve the DNS name for the current computer
                // (see https://msdn.microsoft.com/library/hx1s9h79(v=vs.110).aspx).
                entry = Dns.GetHostEntry(string.Empty);
                fqHostName = entry.HostName;
            }
            catch (SocketException)
            {
                // Couldn't look up host - nothing to do here as we're just going to go with what we have
            }
            if (!string.IsNullOrEmpty(fqHostName))
            {
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, fqHostName);
            }
            try
            {
                hostName = Dns.GetHostName();
            }
            catch (SocketException)
            {
                // Couldn't look up host - nothing to do here as we're just going to go with what we have
            }
            if (!string.IsNullOrEmpty(hostName) && !hostName.Equals(fqHostName, StringComparison.OrdinalIgnoreCase))
            {
                // Add to the list if it is a different address
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, hostName);
            }
            if (!string.IsNullOrEmpty(hostName))
            {
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, $"{hostName}.local");
            }
            if (!string.IsNullOrEmpty(machineName) && !machineName.Equals(hostName, StringComparison.OrdinalIgnoreCase) &&
                !machineName.Equals(fqHostName, StringComparison.OrdinalIgnoreCase))
            {
                // Add to the list if it is a different address
                yield return new SubjectAltName(SubjectAltName.NameType.DnsName, machineName);
            }

            yield return new SubjectAltName(SubjectAltName.NameType.DnsName, "localhost");
        }

        /// <summary>
        /// DaysValid comes to 3650 days. Default names come first and then the extra names, with
        /// duplicates dropped by SubjectAltName equality (same type and value), so the common name
        /// becomes the first DNS name in that order, normally the fully qualified host name.
        /// Returns the parameters used, so callers know the names written into the certificate.
        /// </summary>
        public async Task<CertificateParameters> DoGenerateSelfSignedCert(
            string certPath, string keyPath,
            IEnumerable<SubjectAltName> extraSubjectAltNames)
        {
            // Create certificate parameters
            var parameters = new CertificateParameters
            {
                Bits = CertificateParameters.DefaultBits,
                DaysValid = (int)TimeSpan.FromDays(10 * 365).TotalDays
            };

            // Generate certificate
            foreach (var san in DefaultAltNames().Concat(extraSubjectAltNames))
            {
                if (!parameters.SubjectAltNames.Contains(san))
                {
                    parameters.SubjectAltNames.Add(san);
                }
            }
            parameters.CommonName = parameters.SubjectAltNames
                                              .Where(name => name.Type == SubjectAltName.NameType.DnsName)
                                              .Select(name => name.Value)
                                              .DefaultIfEmpty(Environment.MachineName)
                                              .First();
            try
            {
                await GenerateSelfSignedCertificate(certPath, keyPath, parameters);
            }
            catch (Exception e)
            {
                // Generation failures are wrapped with a message that points at the names, since
                // the SAN values go into the openssl config as written.
                throw new CryptographicException("Error generating certificate. Ensure the entered names are valid DNS names or IP addresses.", e);
            }

            return parameters;
        }

        /// <summary>
        /// Writes a fresh unencrypted private key (-nodes) and a request whose subject and
        /// extensions come from the temporary config; DaysValid is not used on this path.
        /// </summary>
        public Task GenerateCertificateSigningRequestAsync(string requestPath, string keyPath, CertificateParameters parameters)
        {
            var args = string.Format(
                "req -new -newkey rsa:{0:D} {1} -nodes -out \"{2}\" -keyout \"{3}\"",
                parameters.Bits,
                FormatDigestArgument(parameters.Hash),
                requestPath,
                keyPath);

            return WithTempConfigFile(async delegate (string tempPath, TextWriter config)
            {
                // With prompt = no, openssl takes the subject from the distinguished_name section
                // and does not ask for it interactively. The SAN lines must be written directly
                // after the v3_req lines, because their first line, "subjectAltName = @alt_names",
                // has to land inside that section before the [ alt_names ] header starts a new
                // one.
                await config.WriteLineAsync(string.Join(Environment.NewLine,
               @"[ req ]",
                  @"distinguished_name = distinguished_name",
               @"req_extensions = v3_req",
               @"prompt = no",
               @"[ v3_req ]",
               @"keyUsage = nonRepudiation, digitalSignature, keyEncipherment")).ConfigureAwait(false);
                if (parameters.SubjectAltNames.Count > 0)
                {
                    await WriteSubjectAltNamesAsync(parameters.SubjectAltNames, config).ConfigureAwait(false);
                }
                await WriteSubjectAsync(parameters, config).ConfigureAwait(false);
                // The writer is not flushed by WithTempConfigFile, so it must be flushed before
                // openssl reads the file; the file is opened with FileShare.Read, so openssl can
                // read it while it is still open here.
                await config.FlushAsync().ConfigureAwait(false);
                await CallOpenSsl(args, tempPath).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// -x509 makes openssl emit a certificate signed with its own new key instead of a request.
        /// The v3_ext section marks it as a CA (basicConstraints CA:TRUE) with key identifiers; the
        /// SAN lines and the subject are written in the same order as for a request.
        /// </summary>
        public Task GenerateSelfSignedCertificate(string certPath, string keyPath, CertificateParameters parameters)
        {
            var args = string.Format(
                "req -x509 -newkey rsa:{0:D} {1} -nodes -out \"{2}\" -keyout \"{3}\" -days {4:D}",
                parameters.Bits,
                FormatDigestArgument(parameters.Hash),
                certPath,
                keyPath,
                parameters.DaysValid);

            return WithTempConfigFile(async delegate (string tempPath, TextWriter config)
            {
                await config.WriteLineAsync(string.Join(Environment.NewLine,
                @"[ req ]",
                @"distinguished_name = distinguished_name",
                @"x509_extensions = v3_ext",
                @"prompt = no",
                @"[ v3_ext ]",
                @"subjectKeyIdentifier = hash",
                @"authorityKeyIdentifier = keyid:always,issuer",
                @"basicConstraints = CA:TRUE")).ConfigureAwait(false);
                if (parameters.SubjectAltNames.Count > 0)
                {
                    await WriteSubjectAltNamesAsync(parameters.SubjectAltNames, config).ConfigureAwait(false);
                }
                await WriteSubjectAsync(parameters, config).ConfigureAwait(false);
                await config.FlushAsync().ConfigureAwait(false);
                await CallOpenSsl(args, tempPath).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Builds the issuer name that a self-signed root for these parameters would carry and
        /// compares CN and OU only. For CN "box" the issuer must have CN "box-self-signed" and OU
        /// "Self Signed Root"; the other subject fields are ignored.
        /// </summary>
        public bool IsSelfSignedCertificate(CertificateParameters parameters, CertificateParameters issuerParameters)
        {
            var ssParameters = SelfSignedRootParameters(parameters);
            return issuerParameters.CommonName == ssParameters.CommonName
                && issuerParameters.OrganizationalUnit == ssParameters.OrganizationalUnit;
        }

        /// <summary>
        /// No -in is given, so openssl reads the DER bytes piped to stdin and writes the
        /// certificate to exportPath.
        /// </summary>
        public Task ExportCertificateAsync(byte[] certData, string exportPath)
        {
            var args = $"x509 -inform DER -out \"{exportPath}\"";
            return CallOpenSsl(args, rawStdin: certData);
        }

        public Task ExportCertificateAsync(string certPath, string keyPath, string exportPath, string password)
        {
            // "-password stdin" makes openssl read the export password from the first line of
            // stdin, which keeps it off the command line.
            var args = string.Format("pkcs12 -export -out \"{0}\" -inkey \"{1}\" -in \"{2}\" -password stdin", exportPath, keyPath, certPath);
            return CallOpenSsl(args, stdin: password);
        }

        public Task ConvertCertificateAsync(string certPath, string certDestination)
        {
            // Passing a null keyPath skips the key step, so only the certificate is converted.
            return ConvertCertificateAsync(certPath, null, null, certDestination, null);
        }

        /// <summary>
        /// The key is converted first, decrypted with the password read from stdin; the appended
        /// newline ends that input line. If the certificate step then fails, the written key file
        /// is removed so a decrypted key is not left on disk without its certificate, and the
        /// original exception is rethrown. The when filter lets errors pass through untouched when
        /// no key was processed.
        /// </summary>
        public async Task ConvertCertificateAsync(string certPath, string keyPath, string password, string certDestination, string keyDestination)
        {
            var certArgs = $"x509 -in \"{certPath}\" -out \"{certDestination}\"";
            if (keyPath != null)
            {
                // A key has been specified, so also process this
                var keyArgs = $"rsa -in \"{keyPath}\" -passin stdin -out \"{keyDestination}\"";
                await CallOpenSsl(keyArgs, stdin: password + '\n').ConfigureAwait(false);
            }
            try
            {
                await CallOpenSsl(certArgs).ConfigureAwait(false);
            }
            catch (Exception) when (keyPath != null)
            {
                try
                {
                    File.Delete(keyDestination); // attempt to destroy private key if certificate conversion failed
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Reads the PKCS #12 file twice with the same password: the first pass writes only the
        /// private key, unencrypted (-nocerts -nodes); the second writes only the client
        /// certificate (-clcerts -nokeys). If the second pass fails, the key file from the first is
        /// deleted, ignoring deletion errors, and the failure is rethrown.
        /// </summary>
        public async Task ImportCertificateAsync(string certPath, string password, string certDestination, string keyDestination)
        {
            var keyArgs = $"pkcs12 -in \"{certPath}\" -out \"{keyDestination}\" -nocerts -nodes -passin stdin";
            var certArgs = $"pkcs12 -in \"{certPath}\" -out \"{certDestination}\" -clcerts -nokeys -nodes -passin stdin";
            var stdin = password + '\n';
            await CallOpenSsl(keyArgs, stdin: stdin).ConfigureAwait(false);
            try
            {
                await CallOpenSsl(certArgs, stdin: stdin).ConfigureAwait(false);
            }
            catch (Exception)
            {
                try
                {
                    File.Delete(keyDestination); // attempt to destroy private key if certificate conversion failed
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// A key matches a certificate when both report the same RSA modulus. openssl prints it as
        /// a line such as "Modulus=ABC123", and the hex digits after the "=" are compared as
        /// strings. If either output lacks such a line the result is false; openssl failures
        /// surface as CryptographicException rather than false. The passphrase is given inline so
        /// openssl does not wait for input.
        /// </summary>
        public async Task<bool> VerifyCertificateKeyAsync(string certPath, string keyPath)
        {
            var certArgs = $"x509 -in \"{certPath}\" -noout -modulus";
            var keyArgs = $"rsa -in \"{keyPath}\" -noout -modulus -passin \"pass:\"";
            var certStdout = await CallOpenSsl(certArgs, useStdout: true).ConfigureAwait(false);
            var keyStdout = await CallOpenSsl(keyArgs, useStdout: true).ConfigureAwait(false);

            var regex = new Regex(@"^Modulus=([A-F0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.Multiline);
            var certModulus = regex.Match(certStdout);
            var keyModulus = regex.Match(keyStdout);
            return certModulus.Success && keyModulus.Success
                && certModulus.Groups[1].Value == keyModulus.Groups[1].Value;
        }

        /// <summary>
        /// Gives the issuer name that IsSelfSignedCertificate expects; only CN and OU are set.
        /// </summary>
        private static CertificateParameters SelfSignedRootParameters(CertificateParameters parameters)
        {
            return new CertificateParameters
            {
                CommonName = parameters.CommonName + SelfSignedSuffix,
                OrganizationalUnit = SelfSignedOrganizationalUnit
            };
        }

        /// <summary>
        /// Runs the action with a new file in the temp directory and deletes that file afterwards,
        /// whether the action succeeds or throws. CreateNew throws instead of overwriting if the
        /// random name already exists, and the created flag ensures that only a file opened here is
        /// deleted. Deletion errors are swallowed so they cannot hide the action's own exception.
        /// </summary>
        private static async Task WithTempConfigFile(Func<string, TextWriter, Task> action)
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
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Writes the [ distinguished_name ] section that the config's "distinguished_name =
        /// distinguished_name" line refers to. Null or empty fields are left out, so with only
        /// CommonName "box" the section holds the single line "CN = box".
        /// </summary>
        private static Task WriteSubjectAsync(CertificateParameters parameters, TextWriter config)
        {
            var buffer = new StringBuilder();
            buffer.AppendLine("[ distinguished_name ]");
            if (!string.IsNullOrEmpty(parameters.CommonName))
            {
                buffer.Append("CN = ");
                buffer.AppendLine(parameters.CommonName);
            }
            if (!string.IsNullOrEmpty(parameters.Organization))
            {
                buffer.Append("O = ");
                buffer.AppendLine(parameters.Organization);
            }
            if (!string.IsNullOrEmpty(parameters.OrganizationalUnit))
            {
                buffer.Append("OU = ");
                buffer.AppendLine(parameters.OrganizationalUnit);
            }
            if (!string.IsNullOrEmpty(parameters.Locality))
            {
                buffer.Append("L = ");
                buffer.AppendLine(parameters.Locality);
            }
            if (!string.IsNullOrEmpty(parameters.State))
            {
                buffer.Append("ST = ");
                buffer.AppendLine(parameters.State);
            }
            if (!string.IsNullOrEmpty(parameters.Country))
            {
                buffer.Append("C = ");
                buffer.AppendLine(parameters.Country);
            }

            return config.WriteLineAsync(buffer.ToString());
        }

        private static Task WriteSubjectAltNamesAsync(IEnumerable<SubjectAltName> names, TextWriter config)
        {
            var buffer = new StringBuilder();
            buffer.AppendLine("subjectAltName = @alt_names");
            buffer.AppendLine("[ alt_names ]");
            var dnsNumber = 0;
            var ipNumber = 0;
            foreach (var name in names)
            {
                switch (name.Type)
                {
                    case SubjectAltName.NameType.DnsName:
                        ++dnsNumber;
                        buffer.Append("DNS.");
                        buffer.Append(dnsNumber);
                        buffer.Append(" = ");
                        break;
                    case SubjectAltName.NameType.IpAddress:
                        ++ipNumber;
                        buffer.Append("IP.");
                        buffer.Append(ipNumber);
                        buffer.Append(" = ");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(names), "a subjectAltName had an unknown Type");
                }
                buffer.AppendLine(name.Value);
            }

            return config.WriteLineAsync(buffer.ToString());
        }
    }
}
