/*
 * Runs the IP protection feature and its list downloaders against the HTTP server that
 * CloudStandIn runs, then checks what reached the blocking library through the state file that
 * library writes. The constructor prepares a fresh folder for each test: logging, org info, flags,
 * the org policy and IP list the server hands out, the state file path, and the Transport all
 * downloads share. Dispose undoes the process-wide parts. Each test starts the server itself,
 * sometimes after adding files under its Files folder with PutFile, and reads results through
 * State and LogText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Core;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// IP protection and its list downloaders against stubs/Cloud, with the ipblocking.dll stand-in
    /// (stubs/ipblocking), which writes what it holds to IPBLOCKING_STATE_FILE. The current
    /// directory is stubs/bin, where the code finds netsh.exe (Mono's system directory is empty).
    /// </summary>
    public class IpProtectionTests : IDisposable
    {
        /// <summary>
        /// The policy names this host as ipSyncHost, so the log lines the first test looks for
        /// carry it.
        /// </summary>
        private const string Host = "api.pririren.com";
        /// <summary>
        /// Bundle id written into the policy and used in the v2 and v3 list paths.
        /// </summary>
        private const string Bundle = "1001";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and with
        /// it its own log, flags and state file.
        /// </summary>
        private readonly string _dir = TestDirs.Make();
        private readonly string _state;
        /// <summary>
        /// The current directory and the variable as they were before the test, which Dispose puts
        /// back. _oldState may be null, and setting the variable to null removes it.
        /// </summary>
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        private readonly string _oldState = Environment.GetEnvironmentVariable("IPBLOCKING_STATE_FILE");
        private readonly CloudStandIn _cloud = new CloudStandIn();
        private readonly Logging _log;
        private readonly Transport _transport;

        public IpProtectionTests()
        {
            _log = new Logging("test", _dir, true, false, false);
            _log.SetLogging(LogType.DEBUG);
            CloudStandIn.WriteOrgInfo(_dir);
            _cloud.SeedKnownDevice();
            // Flags must point at this test's folder before Refresh, or flags read from another
            // folder would still apply.
            Flags.FlagFolder = _dir;
            Flags.GetFlags(_log).Refresh(_log);
            // This setting is process-wide, so Dispose must restore it.
            Environment.CurrentDirectory = Path.Combine(CloudStandIn.Root, "stubs", "bin");
            _state = Path.Combine(_dir, "ipblocking-state.txt");
            // Set before any IpProtection is created, so the blocking library writes its state
            // into this test's folder.
            Environment.SetEnvironmentVariable("IPBLOCKING_STATE_FILE", _state);
            // The policy turns IP filtering on with no kill switch and ties the org to Bundle and
            // Host. The iplist below is what the v3 list returns.
            File.WriteAllText(Path.Combine(_cloud.Policies, CloudStandIn.OrgId + ".json"),
                "{\"syncInterval\":60,\"bundleId\":\"" + Bundle + "\",\"ipFilteringEnabled\":true,\"ipKillSwitch\":0,\"ipSyncHost\":\"" + Host + "\"}");
            // Each line is a prefix and a tag. The tests show that "b" lands in the blocklist, "g"
            // in the greylist only, and "gc" in both the greylist and the curated list.
            File.WriteAllText(Path.Combine(_cloud.Policies, CloudStandIn.OrgId + ".iplist"), "198.51.100.0/24 b\n192.0.2.0/28 g\n192.0.2.64/28 gc\n");
            // Built after the flags are refreshed, so the transport sees this test's flags.
            _transport = Transport.ConstructTransport(_log, "Transport: ");
        }

        public void Dispose()
        {
            _cloud.Dispose();
            Environment.CurrentDirectory = _oldDirectory;
            Environment.SetEnvironmentVariable("IPBLOCKING_STATE_FILE", _oldState);
            // The flag is removed and the flags refreshed so that ForceIpBlockOffFlagKeepsItOff
            // does not leave IP blocking forced off for later tests that share the process's
            // flags.
            File.Delete(Path.Combine(_dir, "force_ipblock_off.flag"));
            Flags.GetFlags(_log).Refresh(_log);
            _log.MyDispose();
        }

        /// <summary>
        /// As the service runs it after registration: the sync brings the policy and the roaming
        /// profile, IpProtection enables blocking and applies the V3 lists. A new profile delays
        /// the dial by 3 minutes, which a resume skips: the tunnel to the profile's VPN host comes
        /// up and the tunnel probe reaches the address of tunnel_probe_address.flag.
        /// </summary>
        [Fact]
        public void ListsAreDownloadedAndHandedToTheBlockingLibrary()
        {
            // Started before anything dials, so the tunnel probe's connection waits in the
            // listener's backlog until the accept at the end of the test.
            var probeListener = new TcpListener(IPAddress.Loopback, 8077);
            probeListener.Start();
            // Points the tunnel probe at loopback, where probeListener listens; the refresh makes
            // the new flag visible.
            File.WriteAllText(Path.Combine(_dir, "tunnel_probe_address.flag"), "127.0.0.1");
            Flags.GetFlags(_log).Refresh(_log);
            _cloud.Start();
            // Reads back the org info the constructor wrote, so the sync and IpProtection use the
            // same org the server knows.
            var org = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_dir, "OrgInfo.json")));
            var config = new ConfigData { DeviceId = CloudStandIn.KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            var telemetry = new TelemetryLogging(_dir, '\v', _log, 1024 * 1024, 10 * 1024 * 1024);
            var sync = new AssetSync(_dir, null, _log, _transport, telemetry, new ServiceDeviceKeyProvider(), null, org, config, "", true,
                new DummyServiceRestarter(_log), null);
            sync.SetDnsMetricsProvider(new RegistrationSyncTests.NotStartedStats());
            using (var nics = new NicWatcher(_log, new DefaultNetworkAbstraction(_log)))
            {
                // Every collaborator is real except NoResults, which never raises DNS results.
                IpProtection ipp = IpProtection.Create(_log, telemetry, nics, _transport, sync, new NoResults(), _dir, org, config, null);
                Assert.NotNull(ipp);
                try
                {
                    ipp.Start();
                    // Right after Start the feature is enabled but no list has arrived. Once the
                    // sync has run and the lists are applied, the status moves to
                    // FullListDownloaded.
                    Assert.Equal(ErcStatusData.IPProtectionStatus.Enabled, IpProtection.GetIpListStatus());
                    sync.Start();
                    // Waits up to 30 seconds for the state file to show the blocklist. On timeout
                    // the message carries the state, the test log and the server log, so the step
                    // that stopped can be seen.
                    Assert.True(SpinWait.SpinUntil(() => State().Contains("[blocklist]\n198.51.100.0/24\n"), 30000),
                        "lists not applied; state:\n" + State() + "\nlog:\n" + LogText() + "\ncloud:\n" + _cloud.Log);
                    string state = State();
                    Assert.Contains("enabled: 1\n", state);
                    // The greylist holds the "g" and "gc" prefixes in the order served; the
                    // curated list holds only the "gc" one.
                    Assert.Contains("[greylist]\n192.0.2.0/28\n192.0.2.64/28\n", state);
                    Assert.Contains("[curatedlist]\n192.0.2.64/28\n", state);
                    Assert.Equal(ErcStatusData.IPProtectionStatus.FullListDownloaded, IpProtection.GetIpListStatus());
                    Assert.Contains("updated ip tunnel lists from " + Host, LogText());

                    // The periodic download finds the V3 list unchanged and falls back to the
                    // version 1 lists; the next finds those unchanged too: a success.
                    object timer = typeof(IpProtection).GetField("_listDownloadTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ipp);
                    for (int i = 0; i < 2; i++)
                    {
                        typeof(IpProtection).GetMethod("ListDownloadTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ipp, new[] { timer, null });
                        Assert.True(((Thread)typeof(IpProtection).GetField("_listDownloadThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ipp)).Join(30000));
                        // After the first round the server log must already show a v1 request, the
                        // fallback named above.
                        Assert.Contains("GET /v1/", _cloud.Log);
                    }
                    Assert.Contains("DownloadTunnelLists succeeded - not Modified so no data", LogText());
                    Assert.DoesNotContain("DownloadTunnelLists failed", LogText());

                    ipp.OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus.ResumeAutomatic);
                    // The resume path runs in the background, so the ready line is awaited for up
                    // to 30 seconds before the connection details are checked.
                    Assert.True(SpinWait.SpinUntil(() => LogText().Contains("IP Protection is ready"), 30000), LogText());
                    Assert.Contains("Connected to " + Host + " (127.0.0.1) via local address 127.0.0.1", LogText());
                    Assert.Contains("vpn_state: connected\n", State());
                    // Fails if the probe has not connected within 30 seconds.
                    Assert.True(probeListener.AcceptTcpClientAsync().Wait(30000), "no tunnel probe");
                }
                finally
                {
                    // Runs even when an assertion fails, so the feature's threads, the sync and
                    // the listener's port do not outlive the test.
                    ipp.Dispose();
                    sync.Stop();
                    probeListener.Stop();
                }
            }
        }

        [Fact]
        public void ListWhoseHashLineDoesNotMatchIsRefused()
        {
            // The hash lines do not match the bodies. Both downloaders must therefore refuse the
            // list, report no data, hand back empty strings, and log the failed verification under
            // their own prefix.
            PutFile("v1/" + CloudStandIn.KnownDeviceId + "/ip-tunnel-test", "v 1\n" + new string('0', 32) + "\n198.51.100.0/24\n");
            PutFile("v2/" + CloudStandIn.KnownDeviceId + "/" + Bundle + "/ip-tunnel-test", "v 2\n" + new string('0', 40) + "\n198.51.100.0/24 b\n");
            _cloud.Start();

            var v1 = new IpTunnelListDownloader(_transport, _dir, "ip-tunnel-test", _log, "v1");
            Assert.False(v1.Download(Host, 0, CloudStandIn.KnownDeviceId, null, out string data, out bool newData));
            Assert.False(v1.HasData);
            Assert.Equal(string.Empty, data);
            var v2 = new IpTunnelListV2Downloader(_transport, _dir, "ip-tunnel-test", _log, "v2");
            Assert.False(v2.Download(Host, 0, CloudStandIn.KnownDeviceId, Bundle, out _, out string black, out _, out _, out newData));
            Assert.False(v2.HasData);
            Assert.Equal(string.Empty, black);
            // The "v1" and "v2" prefixes are the last constructor arguments, which tag each
            // downloader's log lines.
            Assert.Contains("v1: failed to verify ipblock data", LogText());
            Assert.Contains("v2: failed to verify ipblock data", LogText());
        }

        /// <summary>
        /// A list served again with the checksum already held (here without an ETag, so it is
        /// fetched in full) gives back the lists held.
        /// </summary>
        [Fact]
        public void SameV2ListFetchedAgainKeepsItsLists()
        {
            // Two entries, one "b" and one "gc", so black gets the first prefix while grey and
            // curated both get the second.
            string body = "198.51.100.0/24 b\n192.0.2.0/28 gc\n";
            // The hash line is the lowercase hex SHA-1 of the body's UTF-8 bytes. BitConverter
            // gives pairs such as "AB-0F"; the dashes are removed and the case lowered, giving
            // "ab0f". For SHA-1 the result is 40 characters.
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLowerInvariant();
            PutFile("v2/" + CloudStandIn.KnownDeviceId + "/" + Bundle + "/ip-tunnel-test", "v 2\n" + sha1 + "\n" + body);
            _cloud.Start();

            var v2 = new IpTunnelListV2Downloader(_transport, _dir, "ip-tunnel-test", _log, "v2");
            // The second round receives the same body again and must still return the three lists
            // rather than empty strings.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(v2.Download(Host, 0, CloudStandIn.KnownDeviceId, Bundle, out _, out string black, out string grey, out string curated, out _));
                Assert.Equal("198.51.100.0/24", black);
                Assert.Equal("192.0.2.0/28", grey);
                Assert.Equal("192.0.2.0/28", curated);
            }
        }

        /// <summary>
        /// With iple_dump.flag each downloaded list response is also written to a JSON file in
        /// the working folder.
        /// </summary>
        [Fact]
        public void DumpFlagWritesEachListResponseAsJson()
        {
            // Only the file's existence matters; it is empty.
            File.WriteAllText(Path.Combine(_dir, "iple_dump.flag"), string.Empty);
            Flags.GetFlags(_log).Refresh(_log);
            _cloud.Start();
            var v1 = new IpTunnelListDownloader(_transport, _dir, "ip-tunnel-black", _log, "v1");
            // Both downloads must succeed; the test log is the failure message.
            Assert.True(v1.Download(Host, 0, CloudStandIn.KnownDeviceId, null, out _, out _), LogText());
            var v2 = new IpTunnelListV2Downloader(_transport, _dir, "ip-tunnel-v2", _log, "v2");
            Assert.True(v2.Download(Host, 0, CloudStandIn.KnownDeviceId, Bundle, out _, out _, out _, out _, out _), LogText());
            foreach (string title in new[] { "IpTunnelListDownloader", "IpTunnelListV2Downloader" })
            {
                // Single requires exactly one dump per downloader, named with its class name and a
                // dash. Each dump is a JSON object of strings holding at least title and
                // responseMessage.
                var dump = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Directory.GetFiles(_dir, title + "-*.log").Single()));
                Assert.Equal(title, dump["title"]);
                // Each response holds the blocklist prefix at the start of a line.
                Assert.Contains("\n198.51.100.0/24", dump["responseMessage"]);
            }
        }

        [Fact]
        public void UnchangedV3ListIsNotDownloadedAgain()
        {
            _cloud.Start();
            // The v3 path also carries the org id. The same delegate returning false is passed on
            // every call.
            var v3 = new IpTunnelListV3Downloader(_transport, _dir, "ip-tunnel-v2", _log, "v3");
            for (int i = 0; i < 2; i++)
            {
                Assert.True(v3.Download(Host, 0, CloudStandIn.OrgId, CloudStandIn.KnownDeviceId, Bundle, () => false,
                    out string serverId, out string black, out string grey, out string curated, out bool newData, out bool notModified));
                // On the first call newData is true and notModified false; on the second it is the
                // reverse. The out lists are the same both times, so an unchanged answer still
                // hands back the lists already held.
                Assert.Equal(i == 0, newData);
                Assert.Equal(i == 1, notModified);
                Assert.Equal("198.51.100.0/24", black);
                Assert.Equal("192.0.2.0/28\n192.0.2.64/28", grey);
                Assert.Equal("192.0.2.64/28", curated);
            }
            // The exact request line of the v3 list in the server log: method, path and protocol.
            string get = "\"GET /v3/" + CloudStandIn.OrgId + "/" + CloudStandIn.KnownDeviceId + "/" + Bundle + "/ip-tunnel-v2 HTTP/1.1\" ";
            // The server log must show this request answered 200 and then answered 304. It is
            // polled for up to 5 seconds in case the log trails the response.
            Assert.True(SpinWait.SpinUntil(() => _cloud.Logged(get + "200 .*\n.*" + get + "304 0"), 5000), _cloud.Log);
        }

        [Fact]
        public void ForceIpBlockOffFlagKeepsItOff()
        {
            // The flag is written and the flags refreshed before Create, which then returns null
            // without using any collaborator, so nulls are passed for them.
            File.WriteAllText(Path.Combine(_dir, "force_ipblock_off.flag"), string.Empty);
            Flags.GetFlags(_log).Refresh(_log);
            Assert.Null(IpProtection.Create(_log, null, null, _transport, null, new NoResults(), _dir, null, null, null));
            Assert.Contains("IP Blocking: feature is forced off", LogText());
            // No state file means the blocking library never recorded anything.
            Assert.False(File.Exists(_state));
        }

        private void PutFile(string path, string content)
        {
            // Paths are relative to the server's Files folder; missing folders are created first.
            string file = Path.Combine(_cloud.Files, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        private string State()
        {
            // Empty when the library has not written yet, so the Contains checks fail with a
            // message instead of throwing.
            return File.Exists(_state) ? File.ReadAllText(_state) : string.Empty;
        }

        private string LogText()
        {
            // test.log is the file of the Logging named "test" that the constructor builds.
            return TestDirs.ReadShared(Path.Combine(_dir, "test.log"));
        }

        /// <summary>
        /// Its event keeps no handlers, so IpProtection never receives DNS protection results.
        /// </summary>
        private class NoResults : IDnsProtectionResultsProvider
        {
            public event DnsProtectionResultsDelegate DnsProtectionResultsEvent
            {
                add { }
                remove { }
            }
        }
    }
}
