/*
 * Manages the broker's certificate and key files in the Certificates folder under the data
 * directory. It checks an existing certificate against the required names, generates a new
 * self-signed pair through the OpenSsl wrapper, adds the certificate to the machine's trusted root
 * store, and deletes both files. ValidateCertificate also reads extra names from
 * tls_configuration.json and hands them back, so a caller that regenerates after a failed check
 * reuses the same names for MakeCertificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using NationalInstruments.RabbitMQConfig.Helpers;
using NationalInstruments.RabbitMQConfig.RabbitInterface;

namespace NationalInstruments.RabbitMQConfig.Tls
{
    
    internal sealed class RabbitCertificate
    {
        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private class TlsConfiguration
        {
            
            public List<string> SubjectAltNames { get; set; }
        }

        private const string CertificateDirectory = "Certificates";
        private const string KeyDirectory = "key";
        private const string NISslDirectory = "nissl";
        private const string OpenSslExe = "openssl.exe";
        private const string TlsConfigurationFile = "tls_configuration.json";
        private readonly OpenSsl _openSsl;
        private readonly string _tlsConfigurationPath;

        
        /// <summary>
        /// Paths derive from certPath. For example, certPath server.crt gives
        /// &lt;SkylineDataDir&gt;\Certificates\server.crt, with the key at
        /// &lt;SkylineDataDir&gt;\Certificates\key\server.key. The openssl executable is looked up
        /// in the nissl folder under NISharedDir.
        /// </summary>
        public RabbitCertificate(RabbitEnvironment environment, string certPath)
        {
            var openSslExe = Path.Combine(environment.Paths.NISharedDir, NISslDirectory, OpenSslExe);
            _openSsl = new OpenSsl(openSslExe);

            CertPath = Path.Combine(environment.Paths.SkylineDataDir, CertificateDirectory, certPath);
            KeyPath = Path.Combine(Path.GetDirectoryName(CertPath), KeyDirectory, Path.GetFileNameWithoutExtension(CertPath) + ".key");

            _tlsConfigurationPath = Path.Combine(environment.Paths.SkylineDataDir, CertificateDirectory, TlsConfigurationFile);
        }

        public string CertPath { get; }
        public string KeyPath { get; }

        
        /// <summary>
        /// Returns false when the certificate file is missing or fails validation; a failing file
        /// is deleted. extra is always assigned, and it stays empty when the JSON file is absent,
        /// unreadable or malformed. Read and parse errors are only logged.
        /// </summary>
        public bool ValidateCertificate(out IEnumerable<SubjectAltName> extra)
        {
            extra = Enumerable.Empty<SubjectAltName>();

            Logger.LogVerbose("Checking certificate...");

            try
            {
                if (File.Exists(_tlsConfigurationPath))
                {
                    var rawJson = File.ReadAllText(_tlsConfigurationPath);
                    try
                    {
                        var config = JsonConvert.DeserializeObject<TlsConfiguration>(rawJson);
                        if (config?.SubjectAltNames != null)
                        {
                            // Select is lazy, so each enumeration of extra builds new
                            // SubjectAltName objects from the list.
                            extra = config.SubjectAltNames.Select(n => new SubjectAltName(n));
                        }
                    }
                    catch (JsonException e)
                    {
                        Logger.LogException("Invalid Tls Configuration: " + _tlsConfigurationPath, e);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException)
            {
                Logger.LogException("Encountered exception trying to access tls_configuration.json.", e);
            }

            var certValid = false;

            if (File.Exists(CertPath))
            {
                Logger.LogVerbose("  Validating existing certificate...");

                var certValidator = new X509CertificateValidator();
                // The certificate must carry every default machine name and every extra name.
                certValid = certValidator.VerifyCertificateChain(CertPath, extra);

                Logger.LogVerbose("  Certificate valid: {0}.", certValid ? "true" : "false");

                if (!certValid)
                {
                    File.Delete(CertPath);
                }
            }

            return certValid;
        }

        
        /// <summary>
        /// Blocks on the async generation. Any failure, including the AggregateException that
        /// Result raises, is logged and rethrown as ExitCodeException MakeCertificateFailed. Both
        /// folders are created first because openssl writes into them.
        /// </summary>
        public string MakeCertificate(IEnumerable<SubjectAltName> extraSubjectAltNames)
        {
            Logger.LogVerbose("Generating new certificate...");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CertPath));
                Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));

                var param = _openSsl.GenerateSelfSignedCertAsync(CertPath, KeyPath, extraSubjectAltNames).Result;
                Logger.LogVerbose("Certificate created.");
                return param.CommonName;
            }
            catch (Exception e)
            {
                Logger.LogException("Failed certificate generation.", e);
                throw new ExitCodeException(ExitCode.MakeCertificateFailed, inner: e);
            }
        }

        
        public void InstallCertificate()
        {
            Logger.LogVerbose("Installing certificate...");
            // Uses the LocalMachine Root store, so the self-signed certificate becomes trusted on
            // this machine. OpenExistingOnly makes the open fail rather than create a missing
            // store.
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            // Loaded from CertPath with an empty password. The flags place any key in the machine
            // key set and keep it persisted and exportable.
            var cert = new X509Certificate2(CertPath, string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            // Mono keeps no friendly names and refuses to set one.
            try { cert.FriendlyName = "NI Skyline SSL Cert"; } catch (PlatformNotSupportedException) { }
            store.Add(cert);
            store.Close();
            Logger.LogVerbose("Certificate installed.");
        }

        
        public void DeleteCertificate()
        {
            Logger.LogVerbose("Deleting certificate...");

            // Removes the key file first, then the certificate file.
            Utility.TryDeleteFile(KeyPath);
            Utility.TryDeleteFile(CertPath);
        }
    }
}
