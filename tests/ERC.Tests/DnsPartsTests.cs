/*
 * Tests the DNS pieces: building and reading EDNS packets, turning adapter and policy inputs into
 * proxy execution parameters, deciding when the proxy must restart, and probing through a running
 * proxy to stub resolvers. The integration test uses StartResolver to start cloud.py processes as
 * resolvers on random 127.x.y addresses, and DnsProtectionTests uses it too. FakeNicManager
 * supplies one adapter with the given resolvers and a fixed DNS suffix. Many of its members throw
 * NotImplementedException, so any path that reaches them fails the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using Core;
using Xunit;

namespace ERC.Tests
{
    public class DnsPartsTests
    {
        [Fact]
        public void PacketExplodeReadsBackTheQueryAndTheEdnsOption()
        {
            var query = new EDNSPacket();
            byte[] id = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // Asks for TXT (type 16) records of debug.example. with the eight id bytes carried in
            // an EDNS option. The assertions show the trailing dot is gone when read back and the
            // id fills the packet's last eight bytes.
            query.CreateEDNSPacketMachineID("debug.example.", 16, id, true);
            byte[] packet = query.GetPacket();
            var read = new DNSPacket.PacketExplode(packet);
            Assert.True(read.IsValid);
            Assert.False(read.IsResponse());
            Assert.Equal("debug.example", read.QuestionName);
            Assert.Equal(16, read.QuestionType);
            // Byte 11 is the low byte of the header's additional-record count.
            Assert.Equal(1, packet[11]); // the OPT record is counted
            Assert.Equal(id, packet.Skip(packet.Length - 8).ToArray());

            // A response to it: same ID, QR set, one TXT and one A answer (name compressed).
            byte[] answers =
            {
                0xC0, 12, 0, 16, 0, 1, 0, 0, 0, 0, 0, 11, 4, (byte)'a', (byte)'=', (byte)'b', (byte)'c', 5, (byte)'d', (byte)'e', (byte)'f', (byte)'=', (byte)'1',
                0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 0, 0, 4, 127, 0, 0, 9
            };
            // Cutting the packet at QuestionEnd keeps the header and question but drops the OPT
            // record, so the header is patched next. Byte 2 gets the QR bit, byte 7 gets an answer
            // count of 2, and byte 11 has its additional count cleared.
            byte[] response = packet.Take(read.QuestionEnd).Concat(answers).ToArray();
            response[2] |= 0x80;
            response[7] = 2;
            response[11] = 0;
            // The same query object checks the received packet against the query it sent, so
            // GetResponsePacket reflects that check.
            query.SetReceivePacket(response);
            var answer = new DNSPacket.PacketExplode(query.GetResponsePacket());
            Assert.True(answer.IsResponse());
            Assert.Equal(2, answer.GetAnswerCount());
            Assert.Equal(new[] { "a=bcdef=1" }, answer.GetTxtRecords());
            Assert.Equal("127.0.0.9", answer.GetAddresses().Single().ToString());

            // With the ID changed, SetReceivePacket no longer pairs the packet with this query,
            // and GetResponsePacket yields null rather than a foreign answer.
            response[0] ^= 0xFF; // another query's ID
            query.SetReceivePacket(response);
            Assert.Null(query.GetResponsePacket());
        }
            [Fact]
        public void ExecutionParametersCarryThePolicyAllowlistAndNoLocalhostFallback()
        {
            var log = new Logging("dns", TestDirs.Make(), true, false, false);
            // These are four adapter resolvers of both families plus a registered resolver.
            // FakeNicManager also reports corp.example as the DNS suffix.
            var nics = new FakeNicManager(new[] { "127.0.0.1", "192.0.2.53", "::1", "2001:db8::53" }, "192.0.2.54");
            var proxy = new DnsCryptProxy(log, TestDirs.Make(), AddressFamily.InterNetwork);
            DnsCryptProxy.ExecutionParameters parameters = DnsCryptProxy.BuildExecutionParameters(log, nics, null, AddressFamily.InterNetwork,
                "192.0.2.1", "0123456789ABCDEF", "42", "", "", "", "", ProxyState.Transparent, new List<string> { "Intranet.Example.", "" },
                false, false, false, new List<string>(), new List<string> { "192.0.2.54" }, new List<string> { "vpn.example" }, proxy,
                false, false, false, null, null);

            // The expected order is the policy name lowercased with its trailing dot removed and
            // the empty entry dropped, then vpn.example from the later list, then the adapter
            // suffix corp.example.
            Assert.Equal(new[] { "intranet.example", "vpn.example", "corp.example" }, parameters.BuildProxyAllowlist(log));
            Assert.Equal(new[] { "192.0.2.53" }, parameters.resolvConfContent.Single().resolvers);
            // localhost is the address clients reach the proxy on; the integration test below
            // probes the proxy at its localhost.
            Assert.Equal("127.0.0.1", parameters.localhost);
            log.MyDispose();
        }

        /// <summary>
        /// The adapter's second DNS server never answers: the probe passes whose vetted results are
        /// not valid keep the fallback list of the last valid one, so the proxy is not restarted.
        /// </summary>
        [Fact]
        public void ADeadSecondaryServerLeavesTheProxyRunning()
        {
            string dir = TestDirs.Make();
            var log = new Logging("dns", dir, true, false, false);
            var nics = new FakeNicManager(new[] { "192.0.2.53", "192.0.2.54" }, "192.0.2.53");
            var vetted = new List<IPAddress> { IPAddress.Parse("192.0.2.53"), IPAddress.Parse("192.0.2.54") };
            // The second vetted server gets no answer (null), while the first gets a reply.
            var answers = new[] { new byte[] { 1 }, null };
            using (var proxy = new DnsCryptProxy(log, dir, AddressFamily.InterNetwork))
            {
                // Only the flag saying whether the vetted results are valid changes between calls.
                // Everything else is identical, so a restart could come only from that flag.
                Func<bool, DnsCryptProxy.ExecutionParameters> parameters = valid => DnsCryptProxy.BuildExecutionParameters(log, nics, null,
                    AddressFamily.InterNetwork, "192.0.2.1", "0123456789ABCDEF", "42", "", "", "", "", ProxyState.Transparent, new List<string>(),
                    true, false, false, new List<string>(), new List<string>(), new List<string>(), proxy, false, true, valid, vetted, answers);
                DnsCryptProxy.ExecutionParameters first = parameters(true);
                // With valid results, only the server that answered is listed as a resolver.
                Assert.Equal(new[] { "192.0.2.53" }, first.resolvConfContent.Single().resolvers);
                Assert.True(proxy.Start(first));
                // An invalid pass must keep the fallback list of the last valid one, so no restart
                // is asked for. why carries the reason into the failure message if one is.
                Assert.False(proxy.ShouldRestart(parameters(false), out string why), why);
                // A valid pass again gives the same list the running proxy was started with.
                Assert.False(proxy.ShouldRestart(parameters(true), out why), why);
                proxy.Stop();
            }
            log.MyDispose();
        }

        /// <summary>
        /// The proxy stand-in and the resolver stand-in (cloud.py) on addresses of 127.0.0.0/8, port 53.
        /// </summary>
        [Fact]
        public void ProbesThroughTheProxyReachTheResolverWithTheDeviceId()
        {
            string dir = TestDirs.Make();
            // Flags.FlagFolder is static, so this points every Flags reader in the process at this
            // test's folder.
            Flags.FlagFolder = dir;
            var log = new Logging("dns", dir, true, false, false);
            var probe = new DnsProbe();
            // A random 127.x.y network per run keeps these stubs apart from others. .1 is the
            // proxy, .2 the cloud resolver and .3 the appliance resolver.
            string net = "127." + new Random().Next(2, 250) + "." + new Random().Next(2, 250) + ".";
            Process cloud = StartResolver(dir, net + "2", false);
            Process appliance = StartResolver(dir, net + "3", true);
            try
            {
                using (var proxy = new DnsCryptProxy(log, dir, AddressFamily.InterNetwork))
                {
                    // Waits until the .2 stub answers as the cloud resolver before the proxy is
                    // pointed at it.
                    Assert.True(WaitFor(() => probe.IsPririRenResolver(log, net + "2", 53)));

                    var parameters = new DnsCryptProxy.ExecutionParameters { localhost = net + "1", targetResolver = net + "2", proxyState = ProxyState.Transparent, deviceId = "0123456789ABCDEF" };
                    // With no proxy running, any parameters call for a start.
                    Assert.True(proxy.ShouldRestart(parameters, out string why));
                    Assert.True(proxy.Start(parameters));
                    Assert.Equal(ProxyState.Transparent, proxy.State);
                    // Once started with the same parameters, no restart is needed.
                    Assert.False(proxy.ShouldRestart(parameters, out why));

                    // Probing the proxy address reaches the stub through the proxy. The stub
                    // reports its host name as server id, and the device id comes back because the
                    // proxy adds it; the direct probe below finds none.
                    DnsProbeResult result = probe.Probe(log, net + "1", "transparent.debug.pririren.com.", true);
                    Assert.Equal(System.Net.Dns.GetHostName(), result.serverId);
                    Assert.True(result.isPririRenAvailable);
                    Assert.True(result.foundDeviceId);
                    Assert.Equal("0123456789ABCDEF", result.deviceId);
                    Assert.False(result.isBehindVa);
                    Assert.Equal(7, result.txtRecordCount);

                    // Sent straight to the .2 resolver, without the proxy, the query carries no
                    // device id. The .3 stub, started with --dns-va, is reported as behind a
                    // virtual appliance.
                    DnsProbeResult direct = probe.ProbeWithEDNS(log, net + "2", "debug.pririren.com", true);
                    Assert.True(direct.isPririRenAvailable);
                    Assert.False(direct.foundDeviceId);
                    Assert.True(probe.ProbeWithEDNS(log, net + "3", "debug.pririren.com", true).isBehindVa);

                    // allowlistLines is changed in place on the same parameters object, and
                    // ShouldRestart still sees the difference from the running settings. The
                    // reason names the changed setting.
                    parameters.allowlistLines.Add("x.example");
                    Assert.True(proxy.ShouldRestart(parameters, out why));
                    Assert.Equal("changed: allow", why);

                    // KillAll ends the proxy from outside this object. IsRunning turns false, and
                    // a probe to the proxy address then gives null.
                    DnsCryptProxy.KillAll(log);
                    Assert.True(WaitFor(() => !proxy.IsRunning));
                    Assert.Null(probe.Probe(log, net + "1", "transparent.debug.pririren.com.", true));
                }
            }
            finally
            {
                // The resolvers are killed even when an assertion fails, which frees port 53 on
                // their addresses.
                cloud.Kill();
                appliance.Kill();
            }
            log.MyDispose();
        }

        /// <summary>
        /// Runs cloud.py as a DNS resolver on the given address, with its HTTPS and HTTP ports
        /// given as 0 and its data in a subfolder named after the address. appliance adds --dns-va.
        /// It returns at once, so callers poll until the resolver answers.
        /// </summary>
        internal static Process StartResolver(string dir, string address, bool appliance)
        {
            string script = AppDomain.CurrentDomain.BaseDirectory;
            // This is the same upward search as CloudStandIn.FindRoot, but it looks for the script
            // itself.
            while (!File.Exists(Path.Combine(script, "stubs/Cloud/cloud.py")))
            {
                script = Path.GetDirectoryName(script.TrimEnd('/'));
            }
            string arguments = string.Format("{0} --host {1} --https-port 0 --http-port 0 --data {2} --dns-host {1}{3}",
                Path.Combine(script, "stubs/Cloud/cloud.py"), address, Path.Combine(dir, address), appliance ? " --dns-va" : "");
            return Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 50 times at 200 ms, about ten seconds, then returns the condition's
            // final value, so a late success still counts.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(200);
            }
            return condition();
        }

        /// <summary>
        /// One active adapter whose stored defaults hold the given resolvers; its DNS suffix is
        /// corp.example.
        /// </summary>
        private class FakeNicManager : INicManager
        {
            private readonly NicDetails _details;

            public FakeNicManager(string[] dns, string dnsReg)
            {
                // GetUninitializedObject skips the NicDetails constructor, so only the fields set
                // below have values and the rest keep their type defaults.
                _details = (NicDetails)FormatterServices.GetUninitializedObject(typeof(NicDetails));
                _details.id = "eth0";
                _details.name = "eth0";
                _details.dns = dns.ToList();
                _details.dnsReg = new List<string> { dnsReg };
            }

            public event BeforeRedirectionChangeCallback BeforeRedirectionChangeEvent { add { } remove { } }
            public event RedirectionChangeAppliedCallback RedirectionChangeAppliedEvent { add { } remove { } }
            public event RedirectionChangeFailedCallback RedirectionChangeFailedEvent { add { } remove { } }
            public List<string> GetActiveNicIds(AddressFamily af, out List<string> ignoredNicIds) { ignoredNicIds = new List<string>(); return new List<string> { "eth0" }; }
            public INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNics) { ignoredNics = new INetworkInterface[0]; return new INetworkInterface[0]; }
            /// <summary>
            /// Only eth0 has stored defaults; any other id gives null.
            /// </summary>
            public NicDetails GetNicDefaults(AddressFamily af, string id) => id == "eth0" ? _details : null;
            public List<string> GetUnifiedDnsSuffixList(IEnumerable<INetworkInterface> nics, AddressFamily af) => new List<string> { "corp.example" };
            public bool PulseIsActive(AddressFamily family) => throw new NotImplementedException();
            public bool PulseInTransition() => throw new NotImplementedException();
            public DnsRedirectionChoice GetCurrentRedirectionChoice(AddressFamily af) => throw new NotImplementedException();
            public List<NicInfo> BuildActiveNicInfos(AddressFamily af, out bool someNicsWereIgnored) => throw new NotImplementedException();
            public List<NicInfo> BuildNicInfos(INetworkInterface[] nics, AddressFamily af) => throw new NotImplementedException();
            public bool EnsureNicState(AddressFamily af, DnsRedirectionChoice choice, out bool foundWeirdNics) => throw new NotImplementedException();
            public NicDefaultsStore GetNicDefaultsStore() => throw new NotImplementedException();
            public void InvalidatedDNSSuffixListCache(AddressFamily af) => throw new NotImplementedException();
            public bool RestoreNicDefaults(AddressFamily af) => throw new NotImplementedException();
            public void RestoreNicDefaults(string nicId, bool force, AddressFamily af) => throw new NotImplementedException();
            public void FinalRestoreNicDefaults() => throw new NotImplementedException();
            public bool SetDnsCryptProxyDetails(AddressFamily af, uint pid, DnsCryptProxy.ExecutionParameters executionParams) => throw new NotImplementedException();
            public bool SetDnsCryptProxyStopped(AddressFamily af) => throw new NotImplementedException();
            public bool UpdateNicCache(AddressFamily af) => throw new NotImplementedException();
        }
    }
}
