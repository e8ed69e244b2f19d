namespace NationalInstruments.RabbitMQConfig
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Represents a set of parameters for a certificate that can be generated.
    /// </summary>
    public class CertificateParameters
    {
        /// <summary>
        /// The default number of bits for RSA keys.
        /// </summary>
        public const int DefaultBits = 2048;

        /// <summary>
        /// Backing list exposed through SubjectAltNames; callers add to it in place, so it is
        /// created once in the constructor and never replaced.
        /// </summary>
        private readonly List<SubjectAltName> _sanList;

        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateParameters"/> class
        /// with the default values.
        /// </summary>
        public CertificateParameters()
        {
            // Defaults give a one-year, 2048-bit RSA, SHA-256 certificate; DaysValid is ignored
            // when a signing request is generated.
            DaysValid = 365;
            Bits = DefaultBits;
            Hash = HashAlgorithm.Sha256;
            // Created here so SubjectAltNames is never null, even on an instance built with an
            // object initializer.
            _sanList = new List<SubjectAltName>();
        }

        /// <summary>
        /// Gets or sets the common name (CN) attribute.
        /// </summary>
        /// <value>
        /// The common name (CN) attribute.
        /// </value>
        public string CommonName { get; set; }

        /// <summary>
        /// Gets or sets the organization attribute.
        /// </summary>
        /// <value>
        /// The organization attribute.
        /// </value>
        public string Organization { get; set; }

        /// <summary>
        /// Gets or sets the organizational unit (OU) attribute.
        /// </summary>
        /// <value>
        /// The organizational unit (OU) attribute.
        /// </value>
        public string OrganizationalUnit { get; set; }

        /// <summary>
        /// Gets or sets the locality (L) attribute.
        /// </summary>
        /// <value>
        /// The locality (L) attribute.
        /// </value>
        public string Locality { get; set; }

        /// <summary>
        /// Gets or sets the state or province (ST) attribute.
        /// </summary>
        /// <value>
        /// The state or province (ST) attribute.
        /// </value>
        public string State { get; set; }

        /// <summary>
        /// Gets or sets the country (C) attribute.
        /// </summary>
        /// <value>
        /// The country (C) attribute.
        /// </value>
        public string Country { get; set; }

        /// <summary>
        /// Gets the list of subject alt names.
        /// </summary>
        /// <value>
        /// The list of subject alt names.
        /// </value>
        public IList<SubjectAltName> SubjectAltNames => _sanList;

        /// <summary>
        /// Gets or sets the number of days that the certificate is valid. This property
        /// is ignored for certificate signing requests.
        /// </summary>
        /// <value>
        /// The number of days the certificate is valid.
        /// </value>
        public int DaysValid { get; set; }

        /// <summary>
        /// Gets or sets the number of bits for the RSA key.
        /// </summary>
        /// <value>
        /// The number of bits for the RSA key.
        /// </value>
        public int Bits { get; set; }

        /// <summary>
        /// Gets or sets the hash algorithm used to sign the certificate.
        /// </summary>
        /// <value>
        /// The hash algorithm.
        /// </value>
        public HashAlgorithm Hash { get; set; }

        /// <summary>
        /// Indicates which hash algorithm to use when signing a certificate.
        /// </summary>
        public enum HashAlgorithm
        {
            /// <summary>
            /// Use the SHA-1 algorithm.
            /// </summary>
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sha")]
            Sha1,

            /// <summary>
            /// Use the SHA-256 algorithm.
            /// </summary>
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sha")]
            Sha256,

            /// <summary>
            /// Use the SHA-512 algorithm.
            /// </summary>
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sha")]
            Sha512
        }
    }
}
