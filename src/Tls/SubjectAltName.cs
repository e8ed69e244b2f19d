/*
 * A subject alternative name: a DNS or IP type plus its text value. Value equality lets lists be
 * checked for duplicates and for required names.
 */
using System.Diagnostics;
using System.Net;

namespace NationalInstruments.RabbitMQConfig.Tls
{
    
    [DebuggerDisplay("({Type}) {Value}")]
    public class SubjectAltName
    {
        
        public enum NameType
        {
            DnsName,
            IpAddress
        }

        
        public SubjectAltName(NameType type, string value)
        {
            Type = type;
            Value = value;
        }

        
        public SubjectAltName(string value)
        {
            IPAddress addr;
            Type = IPAddress.TryParse(value, out addr)
                ? NameType.IpAddress
                : NameType.DnsName;
            Value = value;
        }

        
        public NameType Type { get; private set; }
        
        public string Value { get; private set; }

        
        /// <summary>
        /// Hashes Value only. This stays consistent with Equals, because equal instances always
        /// share the same Value.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        
        /// <summary>
        /// Equal only when type and value both match. The value comparison is ordinal and
        /// case-sensitive, so HOST and host differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var name = obj as SubjectAltName;
            return name != null &&
                   name.Type == Type &&
                   name.Value == Value;
        }
    }
}
