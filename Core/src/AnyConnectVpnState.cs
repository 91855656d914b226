using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// JSON names come from DataMember Name, so renaming the C# fields does not change the wire
    /// format but renaming Name does.
    /// </summary>
    [DataContract]
    public class AnyConnectVpnState
    {
        // state in the form of a string.  It can be "active", "unknown" or "error"
        // this tells us the current VPN state
        [DataMember(Name="state")]
        public string State;

        // This string can either be "split" or "full" telling us if this is a split
        // include client or if traffic bought from the user has been brought down
        // onto this box
        [DataMember(Name="vpn_type")]
        public string VpnType;

        // represents either the ipv4 or ipv6 DNS servers that AnyConnect discovered.  This is
        // the server that we can use as a failsafe resolver
        //
        // returned in the format of: dns:[server1, server2, ...serverN]
        //
        // If the DNS server was acquired via DHCP then the returned OID string is going to
        // be the same returned by ipconfig /all - in the vendor dhcp options besides OID 3
        //
        // If a server address could not be determined, then the string will be: dns:[]
        [DataMember(Name="dns")]
        public string[] Dns;

        // Boolean that says that Anyconnect is able to tunnel all DNS traffic
        [DataMember(Name="tunnel_all_dns")]
        public bool TunnelAllDns;

        // Based on the new AnyConnect 3.1.02040 profile XML, the AnyConnect community established
        // two new tags: TunnelAll and NeverTunnelAll.  If a connection is established when either
        // of these tags or set to "true", this variable will be set to false.  Should say true if
        // the customer established a VPN session with an old version of AnyConnect
        [DataMember(Name="split_dns")]
        public bool SplitDns;
        
        // this string represents the exact dns suffix list that AnyConnect received in either
        // the bound LocalPolicy file or the vendor DHCP option codes.  It is presented in a unified
        // comma-separated string
        // i.e. domains: [split_dns_domain1, split_dns_domain2, ..., split_dns_domainN]
        [DataMember(Name="split_dns_domains")]
        public string[] SplitDnsDomains;

        // This string represents the exact IP address netmask pairing that the VPN tells us
        // must be resolved via a dns: request.  This is presented in a unified 
        // format.
        //
        // returned in the format of: netmask.: [<network1>/<prefix1>, ..., <networkN>/<prefixN>]
        [DataMember(Name="split_include_networks")]
        public string[] SplitIncludeNetworks;
    }

    /// <summary>
    /// Holds the IPv4 and IPv6 VPN state side by side; either may be absent and deserialize as
    /// null.
    /// </summary>
    [DataContract]
    public class AnyConnectVpnStateDetails
    { 
        [DataMember(Name = "version")]
        public int version;

        [DataMember(Name = "vpn_ipv4")]
        public AnyConnectVpnState IPv4;

        [DataMember(Name = "vpn_ipv6")]
        public AnyConnectVpnState IPv6;

        [DataMember(Name = "tnd")]
        public string Tnd;

        [DataMember(Name = "force_respect_tnd")]
        public bool ForceRespectTnd;

        /// <summary>
        /// The C# name differs from the JSON key "force_disable_on_full_tunnel"; match on the key
        /// when parsing.
        /// </summary>
        [DataMember(Name = "force_disable_on_full_tunnel")]
        public bool DisableOnFullTunnelVpn;
    }

    /// <summary>
    /// The key "upgradeIsReady" is camelCase, unlike the snake_case keys in the other records.
    /// </summary>
    [DataContract]
    public class AnyConnectUpgradeStateDetails
    {
        [DataMember(Name = "version")]
        public int version;

        [DataMember(Name = "upgradeIsReady")]
        public bool UpgradeIsReady;
    }
}
