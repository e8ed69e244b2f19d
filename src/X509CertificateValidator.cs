/*
 * Decides whether a password-protected certificate file can be used by this machine. It builds the
 * certificate's chain without revocation checking and requires that the certificate's subject
 * alternative names include every default host name plus any extra names. It also requires that
 * the chain report no problems, except that an untrusted root is tolerated when the certificate is
 * judged self-signed. Self-signed detection relies on chain length and, for a two-element chain,
 * on the injected generator's issuer naming rule applied to the subject and issuer names parsed
 * here. SANs are decoded through the CertEnroll COM interop types.
 */
namespace NationalInstruments.RabbitMQConfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using CERTENROLLLib;

    public class X509CertificateValidator
    {
        private readonly ICertificateGenerator _generator;
        private const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);

        public X509CertificateValidator(ICertificateGenerator generator)
        {
            _generator = generator;
        }

        /// <summary>
        /// Returns false rather than throwing for a missing SAN extension, a missing required name,
        /// any remaining chain status, or any CryptographicException. When verbose is true, the
        /// reason is written to the console.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "trusted")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "certName")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "selfSigned")]
        public bool VerifyCertificateChain(string path,
            SecureString password,
            bool verbose,
            IEnumerable<SubjectAltName> extraSubjectAltNames)
        {
            try
            {
                // A wrong password or an unreadable file makes this constructor throw
                // CryptographicException, which the catch below turns into false.
                var cert = new X509Certificate2(path, password);
                var certName = cert.GetNameInfo(X509NameType.SimpleName, false);
                var chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.NoCheck
                    }
                };
                // The bool result of Build is not used; the decision is made from ChainStatus,
                // which is filtered later so an untrusted root can be tolerated.
                chain.Build(cert);

                // Issuer cert may not be self-signed and not even be a CA certificate for us
                var selfSigned = !chain.ChainStatus.Any(status => status.Status == X509ChainStatusFlags.PartialChain)
                    ? DetectSelfSigned(cert, chain)
                    : false;

                // A SAN we generate is going to be required in each certificate
                CertificateParameters parameters = null;
                // The SAN extension's OID is resolved through CertEnroll and used as the key into
                // the certificate's extensions; a certificate without that extension fails
                // immediately.
                var objectId = new CObjectId();
                objectId.InitializeFromName(CERTENROLL_OBJECTID.XCN_OID_SUBJECT_ALT_NAME2);
                var subjectAltNamesExtension = cert.Extensions[objectId.Value];
                if (subjectAltNamesExtension == null)
                {
                    if (verbose)
                    {
                        Console.WriteLine("Certificate has no SANs");
                    }
                    return false;
                }

                parameters = new CertificateParameters();
                // The CertEnroll decoder takes a string plus an encoding type, so the raw
                // extension bytes are passed to it as base64.
                DecodeSubjectAltNames(Convert.ToBase64String(subjectAltNamesExtension.RawData),
                    EncodingType.XCN_CRYPT_STRING_BASE64,
                    parameters);

                var extraSubjectAltNamesNotNull = extraSubjectAltNames ?? Enumerable.Empty<SubjectAltName>();
                // The default names are resolved from this machine when the check runs, so a
                // certificate issued for another host fails here. The first missing name ends the
                // check, and a null extra list counts as no extra names.
                foreach (var s in OpenSsl.DefaultAltNames().Concat(extraSubjectAltNamesNotNull))
                {
                    if (!parameters.SubjectAltNames.Contains(s))
                    {
                        if (verbose)
                        {
                            Console.WriteLine($"Certificate SANs did not contain: {s.Type}={s.Value}");
                        }
                        return false;
                    }
                }

                // Validate against filtered chain status
                var filteredChainStatus = FilterChainStatus(chain.ChainStatus, selfSigned);
                // Every status left after filtering counts as a failure; in verbose mode all of
                // them are printed before false is returned.
                var warnings = false;
                foreach (var status in filteredChainStatus)
                {
                    warnings = true;
                    if (verbose)
                    {
                        Console.WriteLine("Certificate chain invalid: " + status);
                    }
                }

                return !warnings;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// A one-element chain means the certificate is its own root. With two elements, the
        /// subject and issuer names are parsed and the generator decides; with the OpenSsl
        /// generator, subject CN "box" under issuer CN "box-self-signed", OU "Self Signed Root"
        /// counts as self-signed. Longer chains never do.
        /// </summary>
        private bool DetectSelfSigned(X509Certificate2 cert, X509Chain chain)
        {
            var elements = chain.ChainElements.Count;
            switch (elements)
            {
                case 1:
                     // Obviously self-signed
                    return true;
                case 2:
                    // Issued by another certificate but may actually be self-signed
                    var issuer = new CertificateParameters();
                    var subject = new CertificateParameters();
                    ParseSubject(cert.Issuer, issuer);
                    ParseSubject(cert.Subject, subject);
                    return _generator.IsSelfSignedCertificate(subject, issuer);
                default:
                    return false;
            }
        }

        private static void ParseSubject(string subject, CertificateParameters parameters)
        {
            // Each match is one KEY=value pair ending at a comma or the end of the string, with
            // the value either unquoted (no commas or quotes) or quoted with "" as an escaped
            // quote. For CN=box, O="A, B" this sets CommonName to box and Organization to A, B.
            // Keys outside the switch are ignored, and a repeated key keeps its last value.
            foreach (Match match in Regex.Matches(subject, @"([A-Z]+)=(?:([^"",]+)|""((?:[^""]|"""")*)"")(?:,|$)", RegexOptions.CultureInvariant))
            {
                string value;
                if (match.Groups[2].Length > 0)
                {
                    value = match.Groups[2].Value;
                }
                else
                {
                    // unescape
                    value = match.Groups[3].Value.Replace("\"\"", "\"");
                }
                switch (match.Groups[1].Value)
                {
                    case "CN":
                        parameters.CommonName = value;
                        break;
                    case "O":
                        parameters.Organization = value;
                        break;
                    case "OU":
                        parameters.OrganizationalUnit = value;
                        break;
                    case "L":
                        parameters.Locality = value;
                        break;
                    // The key "S" is the one mapped to State here; an "ST" key falls through the
                    // switch and is ignored.
                    case "S":
                        parameters.State = value;
                        break;
                    case "C":
                        parameters.Country = value;
                        break;
                }
            }
        }

        private static void DecodeSubjectAltNames(string extData, EncodingType encoding, CertificateParameters parameters)
        {
            var altNames = new CX509ExtensionAlternativeNames();
            altNames.InitializeDecode(encoding, extData);
            // Only DNS and IP alternative names are copied into the parameters; other name types
            // are skipped.
            foreach (IAlternativeName name in altNames.AlternativeNames)
            {
                var customValue = name.Type;
                switch (customValue)
                {
                    case AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME:
                        parameters.SubjectAltNames.Add(new SubjectAltName(SubjectAltName.NameType.DnsName, name.strValue));
                        break;
                    case AlternativeNameType.XCN_CERT_ALT_NAME_IP_ADDRESS:
                        // Need to decode the IP address
                        string addressBytes = name.get_RawData(EncodingType.XCN_CRYPT_STRING_BINARY);
                        var bytesList = new List<byte>();
                        foreach (var c in addressBytes)
                        {
                            bytesList.AddRange(BitConverter.GetBytes(c));
                        }
                        var address = new IPAddress(bytesList.ToArray());
                        parameters.SubjectAltNames.Add(new SubjectAltName(SubjectAltName.NameType.IpAddress, address.ToString()));
                        break;
                }
            }
        }

        /// <summary>
        /// Yields the trimmed text of each chain status, dropping UntrustedRoot only when the
        /// certificate was judged self-signed; every other status, including PartialChain, is
        /// always passed through.
        /// </summary>
        private static IEnumerable<string> FilterChainStatus(IEnumerable<X509ChainStatus> chainStatus, bool selfSigned)
        {
            foreach (var status in chainStatus)
            {
                if (selfSigned && status.Status == X509ChainStatusFlags.UntrustedRoot)
                {
                    continue;
                }
                yield return status.StatusInformation.Trim();
            }
        }
    }
}
