/*
 * Holds one subject alternative name as a type and value pair. Two instances are equal only when
 * both type and value match, which List.Contains relies on for the de-duplication and membership
 * checks elsewhere.
 */
namespace NationalInstruments.RabbitMQConfig
{
    using System.Diagnostics;
    using System.Net;

    /// <summary>
    /// Represents an alternative name to be added to a certificate.
    /// </summary>
    [DebuggerDisplay("({Type}) {Value}")]
    public class SubjectAltName
    {
        public SubjectAltName(NameType type, string value)
        {
            Type = type;
            Value = value;
        }

        public SubjectAltName(string value)
        {
            Type = IPAddress.TryParse(value, out var _) ? NameType.IpAddress : NameType.DnsName;
            Value = value;
        }

        public NameType Type { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Hashing uses Value only, which stays consistent with Equals because equal names always
        /// share a value.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        public override bool Equals(object obj) => obj is SubjectAltName other && other.Type == Type && other.Value == Value;

        public enum NameType
        {
            DnsName,
            IpAddress
        }
    }
}
