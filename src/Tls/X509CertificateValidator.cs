/*
 * Decides whether an existing certificate file is still usable for the broker.
 * VerifyCertificateChain loads it and builds its chain without revocation checks. It then decodes
 * the subject alternative name extension through the CertEnroll COM library and requires every
 * name from OpenSsl.DefaultAltNames and the caller's extra names to be present. Any chain problem
 * other than an untrusted root then marks the certificate invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.Tls
{
    public class X509CertificateValidator
    {
        
        /// <summary>
        /// Returns false on a missing SAN extension, a missing required name, a remaining chain
        /// error, or a CryptographicException while loading. Other exception types propagate. Names
        /// in the certificate beyond the required ones are allowed.
        /// </summary>
        public bool VerifyCertificateChain(string path, IEnumerable<SubjectAltName> extraSubjectAltNames)
        {
            try
            {
                var certificate = new X509Certificate2(path);
                var chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.NoCheck
                    }
                };
                // The result of Build is ignored; the outcome is read from ChainStatus further
                // down.
                chain.Build(certificate);

                // CertEnroll supplies the OID string of the SAN extension, which is used to index
                // the certificate's extensions.
                var oid = new CERTENROLLLib.CObjectId();
                oid.InitializeFromName(CERTENROLLLib.CERTENROLL_OBJECTID.XCN_OID_SUBJECT_ALT_NAME2);
                var extension = certificate.Extensions[oid.Value];
                if (extension == null)
                {
                    Logger.LogVerbose("  Certificate has no SANs");
                    return false;
                }

                var parameters = new CertificateParameters();
                // The raw extension bytes are passed as base64 for CertEnroll to decode. The
                // CertificateParameters object serves only as a list that collects the names.
                DecodeSubjectAltNames(Convert.ToBase64String(extension.RawData), CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64, parameters);

                extraSubjectAltNames = extraSubjectAltNames ?? Enumerable.Empty<SubjectAltName>();
                // Matching uses SubjectAltName.Equals, so a name that differs only in case counts
                // as missing.
                foreach (var name in OpenSsl.DefaultAltNames().Concat(extraSubjectAltNames))
                {
                    if (!parameters.SubjectAltNames.Contains(name))
                    {
                        Logger.LogVerbose("  Certificate SANs did not contain: {0}={1}", name.Type, name.Value);
                        return false;
                    }
                }

                // selfSigned is passed as true, so an untrusted-root status does not make the
                // certificate invalid.
                var certErrors = FilterChainStatus(chain.ChainStatus, true);
                var valid = true;
                foreach (var error in certErrors)
                {
                    valid = false;
                    Logger.LogVerbose("  Certificate chain invalid: {0}", error);
                }

                return valid;
            }
            catch (CryptographicException e)
            {
                Logger.LogVerbose("  Could not read certificate: {0}", e.Message);

                return false;
            }
        }

        
        /// <summary>
        /// Only DNS and IP names are collected; other alternative name types are skipped silently.
        /// </summary>
        private static void DecodeSubjectAltNames(string extData, CERTENROLLLib.EncodingType encoding, CertificateParameters parameters)
        {
            var altNames = new CERTENROLLLib.CX509ExtensionAlternativeNames();
            altNames.InitializeDecode(encoding, extData);

            foreach (CERTENROLLLib.IAlternativeName name in altNames.AlternativeNames)
            {
                switch (name.Type)
                {
                    case CERTENROLLLib.AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME:
                        {
                            parameters.SubjectAltNames.Add(new SubjectAltName(SubjectAltName.NameType.DnsName, name.strValue));
                            break;
                        }

                    case CERTENROLLLib.AlternativeNameType.XCN_CERT_ALT_NAME_IP_ADDRESS:
                        {
                            // BitConverter expands each char of the returned string to its two
                            // bytes in machine byte order, so the byte array is twice the string
                            // length. Two chars yield the four bytes IPAddress needs for IPv4, and
                            // eight yield the sixteen for IPv6.
                            var rawString = name[CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BINARY];
                            var bytes = new List<byte>();
                            foreach (var character in rawString)
                            {
                                bytes.AddRange(BitConverter.GetBytes(character));
                            }
                            var address = new System.Net.IPAddress(bytes.ToArray());

                            // Stored in IPAddress text form. Equals only succeeds if the required
                            // name's text matches this form exactly.
                            parameters.SubjectAltNames.Add(new SubjectAltName(SubjectAltName.NameType.IpAddress, address.ToString()));
                            break;
                        }
                }
            }
        }

        
        /// <summary>
        /// Yields the trimmed message of each chain status. When selfSigned is set, UntrustedRoot
        /// entries are skipped, because a self-signed certificate is its own root.
        /// </summary>
        private static IEnumerable<string> FilterChainStatus(IEnumerable<X509ChainStatus> chainStatus, bool selfSigned)
        {
            foreach (var status in chainStatus)
            {
                if (selfSigned && (status.Status == X509ChainStatusFlags.UntrustedRoot))
                {
                    // Ignore this flag
                    continue;
                }
                yield return status.StatusInformation.Trim();
            }
        }
    }
}
