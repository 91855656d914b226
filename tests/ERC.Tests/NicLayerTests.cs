/*
 * Exercises the NIC layer over adapters the tests describe with FakeNic. Each FakeNic takes its
 * live DNS servers from its NameServer value under the Tcpip Interfaces key, so the tests set the
 * scene and read the outcome by writing and reading that value with SetNameServer and NameServer.
 * FakeNetwork hands the same adapters to NicUtils, so NicWatcher, NicManager and NicDefaultsStore
 * all see one consistent view of registry and adapters. One test uses DefaultNetworkAbstraction
 * with the machine's eth0 adapter. The Azure test also runs CloudStandIn and reads the commands
 * netsh.exe recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Core;
using Microsoft.Win32;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// The NIC layer as the service builds it (NicWatcher, NicManager) on adapters described by the
    /// test. The registry is Mono's, under MONO_REGISTRY_PATH. Needs the Windows stand-ins
    /// (stubs/run.sh): advapi32 for NicWatcher, kernel32 for the persisted defaults, netsh.exe.
    /// </summary>
    public class NicLayerTests
    {
        /// <summary>
        /// Registry path prefix of each adapter's key; the adapter Id, a braced GUID, is appended.
        /// </summary>
        private const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

        [Fact]
        public void LocalhostRedirectionIsAppliedRememberedAndUndone()
        {
            // Each TestDirs.Make call gives a fresh folder: one for logs and persisted defaults,
            // and one empty flag folder so no flag left by another test applies.
            string dir = TestDirs.Make();
            Flags.FlagFolder = TestDirs.Make();
            Flags.GetFlags(null).Refresh(null);
            var log = new Logging("nic", dir, true, false, false);
            // Four adapters. fixedDns has DNS servers set in the registry. dhcp has none, so its
            // live DNS is what DHCP gave. down is not up, and ignored goes on the watcher's ignore
            // list.
            var fixedDns = new FakeNic("fixed", OperationalStatus.Up, "192.0.2.99");
            var dhcp = new FakeNic("dhcp", OperationalStatus.Up, "192.0.2.53");
            var down = new FakeNic("down", OperationalStatus.Down, "192.0.2.53");
            var ignored = new FakeNic("ignored", OperationalStatus.Up, "192.0.2.53");
            // Comma-separated, which is how FakeNic splits the value and how the restore below
            // writes it back.
            SetNameServer(fixedDns.Id, "192.0.2.10,192.0.2.11");
            var net = new FakeNetwork(fixedDns, dhcp, down, ignored);
            using (var watcher = new NicWatcher(log, net))
            {
                // The ignore list is set before Start.
                watcher.SetIgnoreList(new[] { ignored.Id });
                watcher.Start();
                var manager = new NicManager(log, net, watcher, dir, true, true, 20000, 2, true);

                // With the localhost choice, only the up, non-ignored adapters get loopback, and
                // weird must stay false.
                Assert.True(manager.EnsureNicState(AddressFamily.InterNetwork, DnsRedirectionChoice.UseLocalhost, out bool weird));
                Assert.False(weird);
                Assert.Equal("127.0.0.1", NameServer(fixedDns.Id));
                Assert.Equal("127.0.0.1", NameServer(dhcp.Id));
                // Null means no NameServer value was written; the test never made a key for these
                // adapters.
                Assert.Null(NameServer(down.Id));
                Assert.Null(NameServer(ignored.Id));
                // The defaults keep fixedDns's registry servers as dnsReg and dhcp's live DHCP
                // server as dns. A restore needs this split to put each adapter back as it was.
                Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, manager.GetNicDefaults(AddressFamily.InterNetwork, fixedDns.Id).dnsReg);
                Assert.Equal(new[] { "192.0.2.53" }, manager.GetNicDefaults(AddressFamily.InterNetwork, dhcp.Id).dns);

                // A second store over the same folder reads what the manager persisted: fixedDns's
                // registry servers survive, and dhcp had none to keep. It is disposed at once, as
                // it is only built to read.
                var reloaded = new NicDefaultsStore(log, dir, net, watcher, true, true);
                Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, reloaded.GetNicDefaultsV4(fixedDns.Id).dnsReg);
                Assert.Empty(reloaded.GetNicDefaultsV4(dhcp.Id).dnsReg);
                reloaded.Dispose();

                // Going back to the default choice writes the two registry servers back to
                // fixedDns and an empty value to dhcp, so FakeNic again reports dhcp's DHCP
                // server.
                Assert.True(manager.EnsureNicState(AddressFamily.InterNetwork, DnsRedirectionChoice.UseDefault, out weird));
                Assert.Equal("192.0.2.10,192.0.2.11", NameServer(fixedDns.Id));
                Assert.Equal("", NameServer(dhcp.Id));
                // The manager's store is disposed inside the using block, before the watcher goes.
                manager.GetNicDefaultsStore().Dispose();
            }
            log.MyDispose();

            // A hand-written defaults file with no adapters and one transient address per family.
            // The static loaders read it without any store or watcher.
            string stored = TestDirs.Make();
            File.WriteAllText(Path.Combine(stored, "PersistedNicDefaults.json"),
                "{\"nicDetails\":[],\"transientDnsAddresses4\":[\"192.0.2.1\"],\"transientDnsAddresses6\":[\"2001:db8::1\"]}");
            // Only the loaders' out sets are checked, not their return values.
            NicDefaultsStore.LoadDefaultsV4(stored, out HashSet<string> transient4);
            NicDefaultsStore.LoadDefaultsV6(stored, out HashSet<string> transient6);
            Assert.Equal(new[] { "192.0.2.1" }, transient4);
            Assert.Equal(new[] { "2001:db8::1" }, transient6);
        }

        /// <summary>
        /// A change of this machine's adapter's DNS servers is reported as a change, whatever the
        /// gateway step finds.
        /// </summary>
        [Fact]
        public void DnsChangeOfALiveAdapterIsReportedAsAChange()
        {
            var log = new Logging("nic", TestDirs.Make(), true, false, false);
            var net = new DefaultNetworkAbstraction(log);
            // Needs an adapter named eth0; First throws when there is none.
            INetworkInterface eth0 = net.GetAllNetworkInterfaces().First(n => n.Name == "eth0");
            try
            {
                // A forced set of loopback as the only server must succeed and report a change.
                Assert.True(net.SetDns4(log, eth0.Id, eth0.Name, eth0.Description, new[] { "127.0.0.1" }, ',', true, out bool changed, null));
                Assert.True(changed);
            }
            finally
            {
                // Clears the servers again even after a failed assertion, leaving eth0 as the test
                // found it.
                net.SetDns4(log, eth0.Id, eth0.Name, eth0.Description, new string[0], ',', true, out _, null);
                net.Dispose();
                log.MyDispose();
            }
        }

        /// <summary>
        /// With the VPN installed, an adapter found with its backup on IPv4 after one with neither
        /// backup makes the VPN active on IPv4 alone.
        /// </summary>
        [Fact]
        public void AVpnBackupFoundOnIPv4IsNotTakenForIPv6()
        {
            // Both adapters are up; only vpn gets a backup value, an IPv4 one, written under its
            // adapter key.
            var plain = new FakeNic("plain", OperationalStatus.Up, "192.0.2.53");
            var vpn = new FakeNic("vpn", OperationalStatus.Up, "192.0.2.53");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Interfaces + vpn.Id))
            {
                key.SetValue("NameServerBackup", "192.0.2.9");
            }
            // Creates the SOFTWARE key whose presence counts as the VPN being installed. The
            // finally block removes it so later tests do not see it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pulse Secure").Dispose();
            try
            {
                // The watcher is not started; the check runs straight away, with plain listed
                // before vpn.
                using (var watcher = new NicWatcher(null, new FakeNetwork(plain, vpn)))
                {
                    // IPv4 is active because of vpn's backup. IPv6 is not, since no adapter has an
                    // IPv6 backup.
                    Assert.True(watcher.PulseIsActive(AddressFamily.InterNetwork));
                    Assert.False(watcher.PulseIsActive(AddressFamily.InterNetworkV6));
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Pulse Secure");
            }
        }

        /// <summary>
        /// Also a change made while the handlers of the one before still run is raised.
        /// </summary>
        [Fact]
        public void RegistryChangeOfAnAdapterRaisesAdapterChangeEvent()
        {
            var nic = new FakeNic("watched", OperationalStatus.Up, "192.0.2.53");
            // Starts empty so that the first change below is a real change.
            SetNameServer(nic.Id, "");
            var changed = new ManualResetEvent(false);
            int events = 0;
            using (var watcher = new NicWatcher(null, new FakeNetwork(nic)))
            {
                // The first event changes the value again and then keeps its handler running for 3
                // seconds; the second event sets changed. The counter uses Interlocked because
                // events may arrive on another thread.
                watcher.AdapterChangeEvent += () =>
                {
                    if (Interlocked.Increment(ref events) == 1)
                    {
                        SetNameServer(nic.Id, "192.0.2.2");
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        changed.Set();
                    }
                };
                watcher.Start();
                // Called after Start; its out value is not checked.
                watcher.GetNics(out INetworkInterface[] ignored);
                SetNameServer(nic.Id, "192.0.2.1");
                // Allows up to 15 seconds for the second event, well over the 3-second hold.
                Assert.True(changed.WaitOne(15000));
            }
        }

        [Fact]
        public void AGatewayTheDnsChangeLosesIsPutBackOnAzure()
        {
            var cloud = new CloudStandIn();
            // The server answers the metadata path with an empty JSON object.
            Directory.CreateDirectory(Path.Combine(cloud.Files, "metadata"));
            File.WriteAllText(Path.Combine(cloud.Files, "metadata", "instance"), "{}");
            cloud.Start();
            Flags.FlagFolder = TestDirs.Make();
            // The flag's text ends with "azure adapter", which is the Description FakeNic gives an
            // adapter named "azure".
            File.WriteAllText(Path.Combine(Flags.FlagFolder, "hypervazure.flag"), "description+azure adapter");
            // Sends metadata queries to loopback, where the server listens.
            File.WriteAllText(Path.Combine(Flags.FlagFolder, "azure_metadata_address.flag"), "127.0.0.1");
            var log = new Logging("nic", TestDirs.Make(), true, false, false);
            Flags.GetFlags(log).Refresh(log);
            // A DHCP server, an address and interface index 7. With an index above zero, FakeNic
            // exposes IPv4 properties.
            var nic = new FakeNic("azure", OperationalStatus.Up, "192.0.2.53", "192.0.2.2", 7);
            nic.Gateways.Add(new FakeGateway(IPAddress.Parse("192.0.2.1")));
            var nics = new INetworkInterface[] { nic };
            try
            {
                // Setting DNS records the adapters it touched and their gateway indexes in setNics
                // and gatewayIndexes, which SetGateway4 then consumes.
                Assert.True(NicUtils.SetDns4(log, nic.Id, nic.Name, nic.Description, new[] { "127.0.0.1" }, ',', true, out _, out List<string> setNics, out List<int> gatewayIndexes, nics));
                // Clearing the gateways models the DNS change having lost the default gateway.
                nic.Gateways.Clear();
                // With the gateway gone, SetGateway4 must add the default route back through
                // netsh, on interface 7, with the gateway seen before the change; that is the line
                // asserted below.
                NicUtils.SetGateway4(log, nic.Id, nic.Name, nic.Description, new[] { "127.0.0.1" }, ',', true, out _, setNics, gatewayIndexes, nics);

                Assert.True(cloud.Logged("GET /metadata/instance"), cloud.Log);
                for (int i = 0; i < 2; i++)
                {
                    // Two metadata queries in a row must both succeed.
                    Assert.True(AzureDetectionViaHeaders.AzureTestUsingMetadata("127.0.0.1", 80, "/metadata/instance"), "query " + i);
                }
                // The commands netsh.exe ran are read from netsh.exe.log in the folder named by
                // STUB_RECORD_DIR, which must be set.
                Assert.Contains("interface ipv4 add route 0.0.0.0/0 interface=7 nexthop=192.0.2.1",
                    File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("STUB_RECORD_DIR"), "netsh.exe.log")));
            }
            finally
            {
                // Stops the server even when an assertion failed.
                cloud.Dispose();
                log.MyDispose();
            }
        }

        /// <summary>
        /// Creates the adapter key when it is missing, then sets NameServer.
        /// </summary>
        private static void SetNameServer(string nicId, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Interfaces + nicId))
            {
                key.SetValue("NameServer", value);
            }
        }

        /// <summary>
        /// Returns null when the adapter has no key, or when NameServer is missing or not a string.
        /// Returns an empty string when the value was set empty.
        /// </summary>
        internal static string NameServer(string nicId)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Interfaces + nicId))
            {
                return key == null ? null : key.GetValue("NameServer") as string;
            }
        }

        /// <summary>
        /// Delegates to NicUtils as DefaultNetworkAbstraction does, over the test's adapters.
        /// </summary>
        internal class FakeNetwork : INetworkAbstraction
        {
            private readonly INetworkInterface[] _nics;

            public FakeNetwork(params INetworkInterface[] nics)
            {
                _nics = nics;
            }

            /// <summary>
            /// Adds and removes are dropped, so no address change is ever raised.
            /// </summary>
            public event NetworkAddressChangedEventHandler NetworkAddressChanged { add { } remove { } }
            public INetworkInterface[] GetAllNetworkInterfaces() => _nics;
            /// <summary>
            /// The gateway list argument is ignored and NicUtils' own out lists are discarded.
            /// Passing _nics makes NicUtils look up the test's adapters.
            /// </summary>
            public bool SetDns4(ILogging l, string id, string name, string desc, string[] dns, char sep, bool force, out bool changed, List<string> gw) => NicUtils.SetDns4(l, id, name, desc, dns, sep, force, out changed, out _, out _, _nics);
            public bool SetDns6(ILogging l, string id, string name, string desc, string[] dns, char sep, bool force, out bool changed, List<string> gw) => NicUtils.SetDns6(l, id, name, desc, dns, sep, force, out changed, out _, out _, _nics);
            public bool SetNameServersInRegistry(ILogging l, string id, string[] ns, char sep, AddressFamily af) => NicUtils.SetNameServersInRegistry(l, id, ns, sep, af);
            public void GetNameServersFromRegistry(ILogging l, string id, AddressFamily af, out string[] ns, out char sep) => NicUtils.GetNameServersFromRegistry(id, af, out ns, out sep);
            public bool ExistsInRegistry(ILogging l, string id, AddressFamily af) => NicUtils.ExistsInRegistry(id, af);
            /// <summary>
            /// Suffix lists are always empty, and invalidating them does nothing.
            /// </summary>
            public List<string> GetUnifiedDnsSuffixList(ILogging l, IEnumerable<INetworkInterface> nics, AddressFamily af) => new List<string>();
            public void InvalidatedDNSSuffixListCache(AddressFamily af) { }
            public bool SetPulseNameServersBackupInRegistry(ILogging l, string id, string[] ns, char sep, AddressFamily af) => NicUtils.SetPulseNameServersBackupInRegistry(l, id, ns, sep, af);
            public void GetPulseNameServerBackupFromRegistry(ILogging l, string id, AddressFamily af, out string[] ns, out char sep) => NicUtils.GetPulseNameServerBackupFromRegistry(l, id, af, out ns, out sep);
            /// <summary>
            /// Gateways come from the test adapters' GatewayAddresses.
            /// </summary>
            public List<string> GetGatewayAddresses(ILogging l, string id, AddressFamily af, out string desc, out string name) => NicUtils.GetGatewayAddresses(l, id, _nics, af, out desc, out name);
        }

        /// <summary>
        /// An IPv4 Ethernet adapter whose live DNS servers are, as on Windows, its NameServer value
        /// when that holds any, else the ones DHCP gave it; with an address when one is given, and
        /// IPv4 properties when given the interface index of a live adapter it stands for.
        /// </summary>
        internal class FakeNic : INetworkInterface, IIPInterfaceProperties, IIPv4InterfaceProperties
        {
            private readonly string _dhcpDns;
            private readonly List<UnicastIPAddressInformation> _addresses = new List<UnicastIPAddressInformation>();

            public FakeNic(string name, OperationalStatus status, string dhcpDns, string address = null, int index = 0)
            {
                Index = index;
                Name = name;
                // A new braced, upper-case GUID for each instance, so registry keys never collide
                // between adapters or runs.
                Id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                OperationalStatus = status;
                _dhcpDns = dhcpDns;
                if (address != null)
                {
                    _addresses.Add(new FakeAddress(IPAddress.Parse(address)));
                }
            }

            public NetworkInterfaceType NetworkInterfaceType => NetworkInterfaceType.Ethernet;
            public string Description => Name + " adapter";
            public bool IsReceiveOnly => false;
            public OperationalStatus OperationalStatus { get; }
            public string Id { get; }
            public string Name { get; }
            public IIPInterfaceProperties GetIPProperties() => this;
            /// <summary>
            /// Only IPv4 is supported.
            /// </summary>
            public bool Supports(NetworkInterfaceComponent component) => component == NetworkInterfaceComponent.IPv4;
            public ICollection<UnicastIPAddressInformation> UnicastAddresses => _addresses;
            /// <summary>
            /// Public and mutable so a test can add or clear gateways while the layer holds the
            /// adapter.
            /// </summary>
            public readonly List<IGatewayIPAddressInformation> Gateways = new List<IGatewayIPAddressInformation>();
            public ICollection<IGatewayIPAddressInformation> GatewayAddresses => Gateways;
            public int Index { get; }
            /// <summary>
            /// Index defaults to 0, which gives no IPv4 properties; only an adapter built with an
            /// index, as in the Azure test, has them.
            /// </summary>
            public IIPv4InterfaceProperties GetIPv4Properties() => Index > 0 ? this : null;
            public IIPv6InterfaceProperties GetIPv6Properties() => null;

            public ICollection<IPAddress> DnsAddresses
            {
                get
                {
                    string configured = NameServer(Id);
                    return (string.IsNullOrEmpty(configured) ? _dhcpDns : configured).Split(',').Select(IPAddress.Parse).ToList();
                }
            }
        }

        private class FakeGateway : IGatewayIPAddressInformation
        {
            public FakeGateway(IPAddress address)
            {
                Address = address;
            }

            public IPAddress Address { get; }
        }

        /// <summary>
        /// A DHCP-assigned, preferred, never-expiring address with a /24 mask.
        /// </summary>
        private class FakeAddress : UnicastIPAddressInformation
        {
            public FakeAddress(IPAddress address)
            {
                Address = address;
            }

            public override IPAddress Address { get; }
            public override bool IsDnsEligible => true;
            public override bool IsTransient => false;
            public override long AddressPreferredLifetime => long.MaxValue;
            public override long AddressValidLifetime => long.MaxValue;
            public override long DhcpLeaseLifetime => long.MaxValue;
            public override DuplicateAddressDetectionState DuplicateAddressDetectionState => DuplicateAddressDetectionState.Preferred;
            public override PrefixOrigin PrefixOrigin => PrefixOrigin.Dhcp;
            public override SuffixOrigin SuffixOrigin => SuffixOrigin.OriginDhcp;
            public override IPAddress IPv4Mask => IPAddress.Parse("255.255.255.0");
        }
    }
}
