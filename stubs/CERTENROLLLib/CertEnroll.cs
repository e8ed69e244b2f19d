/*
 * Stand-in for the Windows COM library CERTENROLLLib, which does not exist under Mono. It holds
 * only the members that src/Tls/X509CertificateValidator.cs calls: an object identifier looked up
 * by name, and a decoder of the subjectAltName extension (DER, read with System.Formats.Asn1) that
 * gives each general name with its type, its text and its raw bytes.
 */
namespace CERTENROLLLib
{
    using System;
    using System.Collections.Generic;
    using System.Formats.Asn1;
    using System.Text;

    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64 = 1,
        XCN_CRYPT_STRING_BINARY = 2,
    }

    public enum CERTENROLL_OBJECTID
    {
        XCN_OID_SUBJECT_ALT_NAME2,
    }

    public class CObjectId
    {
        private static readonly Dictionary<CERTENROLL_OBJECTID, string> Oids = new Dictionary<CERTENROLL_OBJECTID, string>
        {
            { CERTENROLL_OBJECTID.XCN_OID_SUBJECT_ALT_NAME2, "2.5.29.17" },
        };

        public string Value { get; private set; }

        public void InitializeFromName(CERTENROLL_OBJECTID name)
        {
            Value = Oids[name];
        }
    }

    public class CX509ExtensionAlternativeNames
    {
        private readonly List<IAlternativeName> _names = new List<IAlternativeName>();

        public IEnumerable<IAlternativeName> AlternativeNames => _names;

        /// <summary>
        /// Reads GeneralNames ::= SEQUENCE OF GeneralName; each choice is a context tag 0..8, and
        /// the name types of AlternativeNameType follow the same order, one higher.
        /// </summary>
        public void InitializeDecode(EncodingType encoding, string encodedData)
        {
            if (encoding != EncodingType.XCN_CRYPT_STRING_BASE64)
            {
                throw new ArgumentException("Only base64 data is decoded.", nameof(encoding));
            }

            var names = new AsnReader(Convert.FromBase64String(encodedData), AsnEncodingRules.DER).ReadSequence();
            while (names.HasData)
            {
                var tag = names.PeekTag();
                if (tag.TagClass != TagClass.ContextSpecific || tag.TagValue > 8)
                {
                    throw new AsnContentException("Unexpected general name tag " + tag);
                }

                var type = (AlternativeNameType)(tag.TagValue + 1);
                var encodedName = names.ReadEncodedValue().ToArray();
                byte[] content = null;
                string text = null;
                if (!tag.IsConstructed)
                {
                    content = new AsnReader(encodedName, AsnEncodingRules.DER).ReadOctetString(tag);
                    if (tag.TagValue == 1 || tag.TagValue == 2 || tag.TagValue == 6)
                    {
                        text = Encoding.ASCII.GetString(content);
                    }
                }

                _names.Add(new AlternativeName(type, text, content ?? encodedName));
            }
        }
    }

    internal sealed class AlternativeName : IAlternativeName
    {
        private readonly byte[] _rawData;

        public AlternativeName(AlternativeNameType type, string value, byte[] rawData)
        {
            Type = type;
            strValue = value;
            _rawData = rawData;
        }

        public AlternativeNameType Type { get; }

        public string strValue { get; }

        /// <summary>
        /// Binary data comes packed two bytes to a character, low byte first, as a BSTR holds it.
        /// </summary>
        public string this[EncodingType encoding]
        {
            get
            {
                if (encoding != EncodingType.XCN_CRYPT_STRING_BINARY)
                {
                    throw new ArgumentException("Only binary data is encoded.", nameof(encoding));
                }

                var packed = new StringBuilder();
                for (var i = 0; i < _rawData.Length; i += 2)
                {
                    var high = i + 1 < _rawData.Length ? _rawData[i + 1] : 0;
                    packed.Append((char)(_rawData[i] | high << 8));
                }

                return packed.ToString();
            }
        }
    }
}
