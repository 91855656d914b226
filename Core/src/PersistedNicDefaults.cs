/*
 * Two data contracts for a stored set of NicDetails plus transient DNS addresses. Because they
 * share member names, data written by one maps onto the matching members of the other; the compat
 * form also carries a transientDnsAddresses array that is not split by family.
 */
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    internal class PersistedNicDefaultsCompat
    {
        [DataMember(Name = "nicDetails")]
        public NicDetails[] details;

        [DataMember(Name = "transientDnsAddresses")]
        public string[] transientDnsAddresses;

        [DataMember(Name = "transientDnsAddresses4")]
        public string[] transientDnsAddresses4;

        [DataMember(Name = "transientDnsAddresses6")]
        public string[] transientDnsAddresses6;
    }

    [DataContract]
    internal class PersistedNicDefaults
    {
        [DataMember(Name = "nicDetails")]
        public NicDetails[] details;

        [DataMember(Name = "transientDnsAddresses4")]
        public string[] transientDnsAddresses4;

        [DataMember(Name = "transientDnsAddresses6")]
        public string[] transientDnsAddresses6;
    }
}
