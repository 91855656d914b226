/*
 * Records one network interface's DNS configuration for one address family and compares such
 * records. The main constructor reads the live name servers via NicUtils and the registry name
 * servers via INetworkAbstraction.GetNameServersFromRegistry, and derives dnsIsStatic and
 * hasNameServerKey from the registry result. The copy constructor produces a copy with empty
 * entries removed. Matches reports the first field that differs, while GetBackupResolverDnsList
 * and ToResolveConf turn the stored addresses into a resolver list and a block of nameserver
 * lines.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;

namespace Core
{
    [DataContract]
    public class NicDetails
    {
        [DataMember(Name = "addressFamily")]
        public AddressFamily addressFamily;

        [DataMember(Name = "description")]
        public string description;

        [DataMember(Name = "dns")]
        public List<string> dns;

        /// <summary>
        /// True exactly when the cleaned registry list has at least one entry; both constructors
        /// recompute it instead of keeping an incoming value.
        /// </summary>
        [DataMember(Name = "dnsIsStatic")]
        public bool dnsIsStatic;

        [DataMember(Name = "dnsReg")]
        public List<string> dnsReg;

        /// <summary>
        /// True whenever the registry lookup returned an array, even an empty one, so it can be
        /// true while dnsIsStatic is false.
        /// </summary>
        [DataMember(Name = "hasNameServerKey")]
        public bool hasNameServerKey;

        [DataMember(Name = "id")]
        public string id;

        [DataMember(Name = "name")]
        public string name;

        [DataMember(Name = "separator")]
        public char separator;

        [DataMember(Name = "includeTransientDNS")]
        public bool includeTransientDNS;

        /// <summary>
        /// Not a DataMember, so it is not written when serializing; only the constructors assign
        /// it.
        /// </summary>
        public ILogging _logger;

        public NicDetails(NicDetails other)
        {
            id = other.id;
            description = other.description;
            name = other.name;
            dnsIsStatic = other.dnsIsStatic;
            _logger = other._logger;
            hasNameServerKey = other.hasNameServerKey;
            addressFamily = other.addressFamily;
            includeTransientDNS = other.includeTransientDNS;
            // other.dns and other.dnsReg must be non-null, because the List constructor throws on
            // null; the copies are independent of the source lists.
            dns = new List<string>(other.dns);
            dnsReg = new List<string>(other.dnsReg);
            dns.RemoveAll(s => s == string.Empty);
            dnsReg.RemoveAll(s => s == string.Empty);
            // Recomputed from the cleaned list, replacing the value copied above: a source with
            // dnsReg [""] and dnsIsStatic true yields false here.
            dnsIsStatic = dnsReg.Count > 0;

            // Frame 1 is the code that called this constructor; without debug symbols its file
            // name is null and its line is zero, and the log line is still written.
            StackFrame caller = new StackFrame(1, true);
            _logger.LogDebug("dnsIsStatic set to {0} at {1}:{2} with dnsRegCount of {3}",
                new object[] { dnsIsStatic.ToString(), caller.GetFileName(), caller.GetFileLineNumber(), dnsReg.Count() });
            separator = other.separator;
        }

        public NicDetails(ILogging logger, INetworkAbstraction net, INetworkInterface nic, AddressFamily addressFamily)
        {
            _logger = logger;
            id = nic.Id;
            name = nic.Name;
            description = nic.Description;
            this.addressFamily = addressFamily;
            dnsReg = new List<string>();

            // The flag is taken directly from NicUtils.ShouldDisallowTransientDnsAddressesForNic
            // and is logged only when true.
            includeTransientDNS = NicUtils.ShouldDisallowTransientDnsAddressesForNic(logger, nic);
            if (includeTransientDNS)
            {
                logger.LogDebug("interface id {0} (name: '{1}') will be tagged to include transient dns address in its default resolver list",
                    new object[] { nic.Id, nic.Name });
            }

            dns = NicUtils.GetNameServers(nic, addressFamily);

            string[] registryNameServers = null;
            // registryNameServers stays null when the lookup returns no array; separator is set by
            // the same call.
            net.GetNameServersFromRegistry(logger, nic.Id, addressFamily, out registryNameServers, out separator);
            hasNameServerKey = registryNameServers != null;
            if (registryNameServers != null)
            {
                dnsReg.AddRange(registryNameServers);
                dnsReg.Remove(string.Empty);
            }
            dnsIsStatic = dnsReg.Count > 0;

            StackFrame caller = new StackFrame(1, true);
            _logger.LogDebug("dnsIsStatic set to {0} at {1}:{2} with dnsRegCount of {3}",
                new object[] { dnsIsStatic.ToString(), caller.GetFileName(), caller.GetFileLineNumber(), dnsReg.Count() });
        }

        /// <summary>
        /// Checks fields in a fixed order and reports only the first mismatch through
        /// whatIsDifferent; description and name are never compared. Lists are compared element by
        /// element in order, so the same servers in a different order count as a Dns or DnsReg
        /// difference, while two null lists count as equal.
        /// </summary>
        public bool Matches(NicDetails other, out Difference whatIsDifferent)
        {
            whatIsDifferent = Difference.Nothing;
            if (other == null)
            {
                whatIsDifferent = Difference.NullOther;
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (addressFamily != other.addressFamily)
            {
                whatIsDifferent = Difference.AddressFamily;
                return false;
            }
            if (id != other.id)
            {
                whatIsDifferent = Difference.Id;
                return false;
            }
            if (dns != null && other.dns != null && !dns.SequenceEqual(other.dns))
            {
                whatIsDifferent = Difference.Dns;
                return false;
            }
            if ((dns == null && other.dns != null) || (dns != null && other.dns == null))
            {
                whatIsDifferent = Difference.Dns;
                return false;
            }
            if (hasNameServerKey != other.hasNameServerKey)
            {
                whatIsDifferent = Difference.DnsHasNameServerKey;
                return false;
            }
            if (dnsIsStatic != other.dnsIsStatic)
            {
                whatIsDifferent = Difference.DnsIsStatic;
                return false;
            }
            if (dnsReg != null && other.dnsReg != null && !dnsReg.SequenceEqual(other.dnsReg))
            {
                whatIsDifferent = Difference.DnsReg;
                return false;
            }
            if ((dnsReg == null && other.dnsReg != null) || (dnsReg != null && other.dnsReg == null))
            {
                whatIsDifferent = Difference.DnsReg;
                return false;
            }
            if (separator != other.separator)
            {
                whatIsDifferent = Difference.Separator;
                return false;
            }
            if (includeTransientDNS != other.includeTransientDNS)
            {
                whatIsDifferent = Difference.IncludeTransients;
                return false;
            }
            return true;
        }

        public bool UsesLocalHostAsDnsV4(out bool isPrimaryDns)
        {
            int index = dns.IndexOf("127.0.0.1");
            isPrimaryDns = index == 0;
            return index >= 0;
        }

        public bool UsesLocalHostAsDnsRegV4(out bool isPrimaryDns)
        {
            int index = dnsReg.IndexOf("127.0.0.1");
            isPrimaryDns = index == 0;
            return index >= 0;
        }

        public bool UsesLocalHostAsDnsV6(out bool isPrimaryDns)
        {
            // Matches "::1" exactly, so an entry carrying a zone suffix such as "::1%1" is not
            // counted.
            int index = dns.IndexOf("::1");
            isPrimaryDns = index == 0;
            return index >= 0;
        }

        public bool UsesLocalHostAsDnsRegV6(out bool isPrimaryDns)
        {
            int index = dnsReg.IndexOf("::1");
            isPrimaryDns = index == 0;
            return index >= 0;
        }

        public List<string> GetBackupResolverDnsList()
        {
            // Seeding the set with both loopback addresses and the empty string keeps them out of
            // the result, while every other address is deduplicated.
            HashSet<string> seen = new HashSet<string> { "::1", "127.0.0.1", string.Empty };
            List<string> resolvers = new List<string>();

            foreach (string entry in dns)
            {
                string address = entry;
                int scopeIndex = address.IndexOf("%");
                if (scopeIndex >= 0)
                {
                    address = address.Substring(0, scopeIndex);
                }
                if (!seen.Contains(address))
                {
                    resolvers.Add(address);
                    seen.Add(address);
                }
            }

            foreach (string entry in dnsReg)
            {
                string address = entry;
                int scopeIndex = address.IndexOf("%");
                if (scopeIndex >= 0)
                {
                    address = address.Substring(0, scopeIndex);
                }
                if (!seen.Contains(address))
                {
                    resolvers.Add(address);
                    seen.Add(address);
                }
            }

            return resolvers;
        }

        public static string ToResolveConf(IEnumerable<string> dnsAddresses, string nicName)
        {
            StringBuilder builder = new StringBuilder();
            // AppendLine("\n") writes the newline character plus a line terminator, which leaves a
            // blank line after the header comment.
            builder.Append("# resolvers for ").Append(nicName).AppendLine("\n");
            foreach (string address in dnsAddresses)
            {
                builder.Append("nameserver ").AppendLine(address);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Names the first check in Matches that failed; Nothing covers both a full match and the
        /// same-instance case.
        /// </summary>
        public enum Difference
        {
            Nothing = 0,
            NullOther = 1,
            Id = 2,
            AddressFamily = 3,
            Dns = 4,
            DnsReg = 5,
            DnsIsStatic = 6,
            DnsHasNameServerKey = 7,
            Separator = 8,
            IncludeTransients = 9,
        }
    }
}
