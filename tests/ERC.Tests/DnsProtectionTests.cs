/*
 * Builds DnsProtection the way the service does, over a fake adapter whose resolver is a cloud.py
 * stub, and checks the adapter's name server and the IPv4 run states. A test starts stubs with
 * Resolver, then Start writes the candidate flag, wires watcher, NIC manager, asset sync and
 * DnsProtection together, and starts protection. States arrive through
 * DnsProtectionStatsChangedEvent and are collected in _states4. Policy changes are fed in by
 * writing sync-latest.json and starting AssetSync. Dispose releases only what the test created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Core;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// DnsProtection as the service builds it, over the NIC layer on one test adapter (NicLayerTests'
    /// fakes) whose DHCP resolver is a resolver stand-in (cloud.py) on 127.x; the cloud resolver
    /// candidate is named by resolver_candidates.flag, the proxy stand-in listens on 127.0.0.1:53.
    /// force_transparent.flag: the cloud resolver answers plain DNS only.
    /// </summary>
    public class DnsProtectionTests : IDisposable
    {
        private readonly string _dir = TestDirs.Make();
        /// <summary>
        /// Each test instance gets its own random 127.x.y network, so resolver addresses differ
        /// between tests.
        /// </summary>
        private readonly string _net = "127." + new Random().Next(2, 250) + "." + new Random().Next(2, 250) + ".";
        private readonly List<Process> _resolvers = new List<Process>();
        /// <summary>
        /// Holds every IPv4 run state reported so far. The event thread appends to it and
        /// WaitForState reads it, both under its lock.
        /// </summary>
        private readonly List<DnsRunState> _states4 = new List<DnsRunState>();
        private readonly Logging _log;
        private NicLayerTests.FakeNic _nic;
        private NicWatcher _watcher;
        private NicManager _manager;
        private AssetSync _sync;
        private bool _syncStarted;
        private DnsProtection _dns;

        public DnsProtectionTests()
        {
            Flags.FlagFolder = _dir;
            // Written before Start refreshes the flags, so it is in effect from the first probe
            // on.
            File.WriteAllText(Path.Combine(_dir, "force_transparent.flag"), "");
            _log = new Logging("dns", _dir, true, false, false);
        }

        [Fact]
        public void TheAdapterIsProtectedThroughTheProxyAndPutBackOnStop()
        {
            Resolver(_net + "2", false);
            Start(_net + "2", _net + "2");
            // The seen states go into the message, so a timeout shows which states were reached
            // instead.
            Assert.True(WaitForState(DnsRunState.Protected), "states: " + string.Join(", ", _states4));
            // Protected means the adapter's name server is now the local proxy's address.
            Assert.Equal("127.0.0.1", NicLayerTests.NameServer(_nic.Id));
            Assert.Equal(DnsRunState.Protected, _dns.GetStats4().runState);

            _dns.Stop();
            _dns.Dispose();
            // Clearing the field keeps the class Dispose from disposing DnsProtection a second
            // time.
            _dns = null;
            Assert.Equal("", NicLayerTests.NameServer(_nic.Id));
        }

        [Fact]
        public void NoCloudResolverAnsweringFailsOpenUntilItAnswers()
        {
            Resolver(_net + "2", false);
            // The candidate .9 has no resolver yet, so protection cannot reach the cloud and fails
            // open, keeping the adapter off the proxy.
            Start(_net + "2", _net + "9");
            Assert.True(WaitForState(DnsRunState.FailOpen), "states: " + string.Join(", ", _states4));
            Assert.NotEqual("127.0.0.1", NicLayerTests.NameServer(_nic.Id));

            Resolver(_net + "9", false);
            // Once .9 answers, protection recovers without a restart. The three-minute limit
            // leaves room for later probe rounds.
            Assert.True(SpinWait.SpinUntil(() => _dns.GetStats4().runState == DnsRunState.Protected, 180000), "states: " + string.Join(", ", _states4));
            Assert.Equal("127.0.0.1", NicLayerTests.NameServer(_nic.Id));
        }

        [Fact]
        public void AVirtualApplianceAnswerGivesBehindVA()
        {
            Resolver(_net + "2", false);
            Resolver(_net + "3", true);
            // The adapter's resolver is the --dns-va stub on .3, so probing through it detects an
            // appliance and the proxy is not put on the adapter.
            Start(_net + "3", _net + "2");
            Assert.True(WaitForState(DnsRunState.BehindVA), "states: " + string.Join(", ", _states4));
            Assert.NotEqual("127.0.0.1", NicLayerTests.NameServer(_nic.Id));
        }

        [Fact]
        public void APolicyDisablingIPv4PutsTheDefaultsBack()
        {
            Resolver(_net + "2", false);
            Start(_net + "2", _net + "2");
            Assert.True(WaitForState(DnsRunState.Protected), "states: " + string.Join(", ", _states4));
            // Serializes a SyncResponseData parsed from single-field JSON, so every other policy
            // field keeps its default.
            File.WriteAllText(Path.Combine(_dir, "sync-latest.json"),
                JSONHandler.SecureSerialize(JSONHandler.Deserialize<SyncResponseData>("{\"enableDns4\":false}")));
            // _syncStarted tells Dispose whether AssetSync needs stopping.
            _syncStarted = _sync.Start();
            // Turning IPv4 off restores the adapter's setting, the same value the first test sees
            // after Stop.
            Assert.True(SpinWait.SpinUntil(() => NicLayerTests.NameServer(_nic.Id) == "", 20000));
        }

        [Fact]
        public void APolicyEnablingIdentitySendsTheUserFields()
        {
            Resolver(_net + "2", false);
            Start(_net + "2", _net + "2");
            Assert.True(WaitForState(DnsRunState.Protected), "states: " + string.Join(", ", _states4));
            // This is the proxy's IPv4 config file, named from ProgramName with a -4 suffix. It is
            // rewritten when the identity policy arrives.
            string conf = Path.Combine(_dir, DnsCryptProxy.ProgramName + "-4.conf");
            // Matched as a whole line, so before the policy lan_ip is written with no value.
            Assert.Contains("lan_ip=", File.ReadAllLines(conf));
            File.WriteAllText(Path.Combine(_dir, "sync-latest.json"),
                JSONHandler.SecureSerialize(JSONHandler.Deserialize<SyncResponseData>("{\"enableIdentity\":true}")));
            _syncStarted = _sync.Start();
            // This machine is in no Windows domain, so the LAN address is the one user field filled.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllLines(conf).Contains("lan_ip=10.99.0.2"), 30000));
            // Also a whole-line match: user_upn is written, but with no value.
            Assert.Contains("user_upn=", File.ReadAllLines(conf));
        }

        public void Dispose()
        {
            if (_dns != null)
            {
                _dns.Dispose();
            }
            if (_syncStarted)
            {
                _sync.Stop();
            }
            // _watcher is created just before _manager, so a set _manager means both exist.
            if (_manager != null)
            {
                _manager.GetNicDefaultsStore().Dispose();
                _watcher.Dispose();
            }
            foreach (Process resolver in _resolvers)
            {
                resolver.Kill();
            }
            _log.MyDispose();
        }

        private void Resolver(string address, bool appliance)
        {
            _resolvers.Add(DnsPartsTests.StartResolver(_dir, address, appliance));
            // A resolver counts as up once an EDNS probe to it returns any result, within ten
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => new DnsProbe().ProbeWithEDNS(_log, address, "debug.pririren.com", true) != null, 10000));
        }

        /// <summary>
        /// The adapter's DHCP resolver is systemResolver, the cloud resolver candidate is candidate.
        /// </summary>
        private void Start(string systemResolver, string candidate)
        {
            File.WriteAllText(Path.Combine(_dir, "resolver_candidates.flag"), candidate);
            // Refresh makes Flags pick up the candidate before any component is built.
            Flags.GetFlags(null).Refresh(null);

            // The namespace's eth0 (tests/run.sh), so the route to the internet leads through it.
            NetworkInterface eth0 = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Name == "eth0");
            _nic = new NicLayerTests.FakeNic("eth0", OperationalStatus.Up, systemResolver, "10.99.0.2", eth0.GetIPProperties().GetIPv4Properties().Index);
            var net = new NicLayerTests.FakeNetwork(_nic);
            _watcher = new NicWatcher(_log, net);
            _watcher.Start();
            _manager = new NicManager(_log, net, _watcher, _dir, true, true, 20000, 2, true);
            var telemetry = new TelemetryLogging(_dir, '\v', _log, 1024 * 1024, 10 * 1024 * 1024);
            var org = new OrgInfoData { OrganizationId = CloudStandIn.OrgId };
            var config = new ConfigData { DeviceId = CloudStandIn.KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            _sync = new AssetSync(_dir, _manager, _log, Transport.ConstructTransport(_log, "Transport: "), telemetry,
                new ServiceDeviceKeyProvider(), null, org, config, "", true, new DummyServiceRestarter(_log), null);
            _dns = new DnsProtection(_dir, _log, telemetry, _watcher, _manager, null, new DnsTimeoutManagerDummy(_log, _manager, _dir),
                new DnsProbe(), _sync, org, config, true, true);
            // Subscribed before Start so no early state is missed; only IPv4 events are recorded.
            _dns.DnsProtectionStatsChangedEvent += (af, stats) =>
            {
                if (af == AddressFamily.InterNetwork)
                {
                    lock (_states4)
                    {
                        _states4.Add(stats.runState);
                    }
                }
            };
            _dns.Start();
        }

        private bool WaitForState(DnsRunState state)
        {
            // Succeeds if the state was reported at any time within 30 s, even when it is no
            // longer the current one.
            return SpinWait.SpinUntil(() => { lock (_states4) { return _states4.Contains(state); } }, 30000);
        }
    }
}
