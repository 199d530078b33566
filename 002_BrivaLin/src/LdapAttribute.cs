/*
 * One attribute name and value pair. It is serializable and compared by value, so ServiceSettings
 * can match attribute lists with SequenceEqual.
 */
using System;
using System.Runtime.Serialization;

namespace BrivaLin
{
    [DataContract]
    public class LdapAttribute : IEquatable<LdapAttribute>
    {
        [DataMember]
        public string Attribute { get; set; }

        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Both strings are compared ordinally and case-sensitively.
        /// </summary>
        public bool Equals(LdapAttribute other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Attribute.Equals(other.Attribute) &&
                   Value.Equals(other.Value);
        }
    }
}
