namespace NationalInstruments.RabbitMQConfig
{
    using System.Threading.Tasks;

    /// <summary>
    /// Defines the interface for generating x509 certificates.
    /// </summary>
    public interface ICertificateGenerator
    {
        /// <summary>
        /// Generates a x509 certificate signing request.
        /// </summary>
        /// <param name="requestPath">The path to export the certificate signing request.</param>
        /// <param name="keyPath">The path to export the private key associated with the certificate.</param>
        /// <param name="parameters">
        /// The parameters associated with the certificate signing request.
        /// </param>
        /// <returns>A task that asynchronously generates the certificate signing request.</returns>
        Task GenerateCertificateSigningRequestAsync(string requestPath, string keyPath, CertificateParameters parameters);

        /// <summary>
        /// Generates a self-signed certificate.
        /// </summary>
        /// <param name="certPath">The path to export the certificate.</param>
        /// <param name="keyPath">The path to export the private key associated with the certificate.</param>
        /// <param name="parameters">The parameters associated with the certificate.</param>
        /// <returns>A task that asynchronously generates the certificate.</returns>
        Task GenerateSelfSignedCertificate(string certPath, string keyPath, CertificateParameters parameters);

        /// <summary>
        /// Checks to see if the certificate described by <paramref name="parameters"/> was
        /// generated as a self-signed certificate by checking the certificate parameters
        /// versus the parameters of the issuer (<paramref name="issuerParameters"/>).
        /// </summary>
        /// <param name="parameters">The parameters associated with a certificate.</param>
        /// <param name="issuerParameters">
        /// The parameters associated with the issuing certificate.
        /// </param>
        /// <returns>
        /// <c>true</c> if the given parameters could represent a self-signed certificate,
        /// <c>false</c> otherwise.
        /// </returns>
        bool IsSelfSignedCertificate(CertificateParameters parameters, CertificateParameters issuerParameters);

        /// <summary>
        /// Exports the certificate information to another DER encoded certificate.
        /// </summary>
        /// <param name="certPath">The path to the certificate.</param>
        /// <param name="certDestination">The export destination for the certificate.</param>
        /// <returns>A task that asynchronously perform the conversion.</returns>
        Task ConvertCertificateAsync(string certPath, string certDestination);

        /// <summary>
        /// Exports the certificate and key information to DER encoded certificates.
        /// </summary>
        /// <param name="certPath">The path to the certificate information to export.</param>
        /// <param name="keyPath">
        /// The path to the encrypted key associated with the certificate information to export.
        /// </param>
        /// <param name="password">The password to decrypt the key.</param>
        /// <param name="certDestination">The export destination for the certificate.</param>
        /// <param name="keyDestination">The export destination for the key.</param>
        /// <returns>A task that asynchronously perform the conversion.</returns>
        Task ConvertCertificateAsync(string certPath, string keyPath, string password, string certDestination, string keyDestination);

        /// <summary>
        /// Exports the certificate and key information in a PKCS #12 file to DER encoded
        /// certificates.
        /// </summary>
        /// <param name="certPath">The path to the certificate information to import.</param>
        /// <param name="password">The password to decrypt the key.</param>
        /// <param name="certDestination">The export destination for the certificate.</param>
        /// <param name="keyDestination">The export destination for the key.</param>
        /// <returns>A task that asynchronously imports the certificate information.</returns>
        Task ImportCertificateAsync(string certPath, string password, string certDestination, string keyDestination);

        /// <summary>
        /// Exports the given DER encoded certificate to a given location as a DER encoded
        /// certificate.
        /// </summary>
        /// <param name="certData">The data of the certificate to export.</param>
        /// <param name="exportPath">The path to export the certificate.</param>
        /// <returns>A task that asynchronously exports the certificate.</returns>
        Task ExportCertificateAsync(byte[] certData, string exportPath);

        /// <summary>
        /// Exports the given key and certificate to the given location as a PKCS #12
        /// certificate.
        /// </summary>
        /// <param name="certPath">The path to the DER encoded certificate.</param>
        /// <param name="keyPath">The path to the DER encoded key.</param>
        /// <param name="exportPath">The path to export the PKCS #12 certificate.</param>
        /// <param name="password">The password to encrypt the key.</param>
        /// <returns>A task that asynchronously exports the certificate.</returns>
        Task ExportCertificateAsync(string certPath, string keyPath, string exportPath, string password);

        /// <summary>
        /// Determines if the key matches the given certificate.
        /// </summary>
        /// <param name="certPath">The path to the DER encoded certificate.</param>
        /// <param name="keyPath">The path to the DER encoded key.</param>
        /// <returns>
        /// <c>true</c> if the key and certificate match, <c>false</c> otherwise.
        /// </returns>
        Task<bool> VerifyCertificateKeyAsync(string certPath, string keyPath);
    }
}
