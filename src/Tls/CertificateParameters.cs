/*
 * Carries the subject fields, subject alternative names, lifetime, key size and hash that the
 * OpenSSL wrapper turns into a self-signed certificate. The validator also uses it as a plain
 * container for names decoded from an existing certificate.
 */
using System.Collections.Generic;

namespace NationalInstruments.RabbitMQConfig.Tls
{
    
    public class CertificateParameters
    {
        
        public enum HashAlgorithm
        {
            Sha1,
            Sha256,
            Sha512
        }

        
        public const int DefaultBits = 2048;
        private readonly List<SubjectAltName> _sanList;

        
        /// <summary>
        /// Defaults are a 365-day validity, a 2048-bit key and SHA-256. The subject fields start
        /// null, and null fields are skipped when the subject is written.
        /// </summary>
        public CertificateParameters()
        {
            DaysValid = 365;
            Bits = DefaultBits;
            Hash = HashAlgorithm.Sha256;
            _sanList = new List<SubjectAltName>();
        }

        
        public string CommonName { get; set; }
        
        public string Organization { get; set; }
        
        public string OrganizationalUnit { get; set; }
        
        public string Locality { get; set; }
        
        public string State { get; set; }
        
        public string Country { get; set; }
        
        /// <summary>
        /// Exposes the backing list itself, so callers add names to it directly; there is no setter
        /// to replace it.
        /// </summary>
        public IList<SubjectAltName> SubjectAltNames => _sanList;
        
        public int DaysValid { get; set; }
        
        public int Bits { get; set; }
        
        public HashAlgorithm Hash { get; set; }
    }
}
