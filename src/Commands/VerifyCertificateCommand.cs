/*
 * Checks the broker's TLS certificate against the required subject alternative names. When the
 * check fails, it generates a new self-signed certificate, installs it and rewrites the
 * configuration with the new TLS server name.
 */
using NationalInstruments.RabbitMQConfig.Tls;

namespace NationalInstruments.RabbitMQConfig.Commands
{
    
    internal sealed class VerifyCertificateCommand : RabbitMQConfigCommand
    {
        
        public VerifyCertificateCommand(int? version) : base(version) { }

        
        public override void Run()
        {
            // This may throw exit code exceptions.
            var configuration = new LocalhostConfiguration(Env);
            configuration.LoadConfigurations();

            var cert = new RabbitCertificate(Env, configuration.CertPath);
            System.Collections.Generic.IEnumerable<SubjectAltName> extra;
            if (!cert.ValidateCertificate(out extra))
            {
                // The new certificate's common name becomes the TLS server name.
                // ValidateCertificate has already deleted the rejected certificate file.
                configuration.TlsServerName = cert.MakeCertificate(extra);
                cert.InstallCertificate();
                configuration.WriteConfigurationFile();
            }
        }
    }
}
