/*
 * Exercises device registration, policy sync, organization moves, secured Config.json handling and
 * Transport's status rules against a CloudStandIn, which records each request in its Log and
 * stores created devices and sync bodies under its Data folder. xUnit builds a new instance for
 * every test, so each test gets its own folder from TestDirs.Make, with OrgInfo.json and a debug
 * Logging already in it. Register starts a DeviceRegistration, blocks until its completion event
 * fires and, optionally, until a further condition holds, then returns the ConfigData the event
 * carried. ReadConfigFile reads back what registration persisted. Calling SeedKnownDevice before
 * Start makes the cloud answer a create with 409, as ConflictOnCreateLeadsToALookup shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Core;
using Microsoft.Win32;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// Registration and policy sync against stubs/Cloud on 127.0.0.1:443, where tests/run.sh's
    /// network namespace sends the API host names. Its TLS certificate is trusted only in a
    /// store under a folder of this test run (XDG_CONFIG_HOME, read by Mono for its user store).
    /// </summary>
    public class RegistrationSyncTests : IDisposable
    {
        /// <summary>
        /// The cloud files policies by OrgId and sync bodies by OrgId and KnownDeviceId, so the
        /// tests name their files and folders after these ids.
        /// </summary>
        private const string OrgId = CloudStandIn.OrgId;
        private const string KnownDeviceId = CloudStandIn.KnownDeviceId;
        private readonly string _dir = TestDirs.Make();
        private readonly CloudStandIn _cloud = new CloudStandIn();
        private readonly Logging _log;

        public RegistrationSyncTests()
        {
            _log = new Logging("test", _dir, true, false, false);
            _log.SetLogging(LogType.DEBUG);
            // Registration and sync both read the organization from OrgInfo.json in _dir, so it
            // has to exist before any test starts either one.
            CloudStandIn.WriteOrgInfo(_dir);
        }

        public void Dispose()
        {
            _cloud.Dispose();
            _log.MyDispose();
        }

        [Fact]
        public void RegistrationWritesConfigWithTheNewDeviceId()
        {
            _cloud.Start();
            // No device is seeded, so the POST creates one and the cloud writes it into
            // devices.json.
            ConfigData config = Register();

            string created = File.ReadAllText(Path.Combine(_cloud.Data, "devices.json"));
            Assert.Contains("\"" + config.DeviceId + "\"", created);
            // The id must match twice: once in the event and once in the Config.json that was
            // written, which is read back with SecureDeserialize.
            Assert.Equal(config.DeviceId, ReadConfigFile().DeviceId);
        }

        [Fact]
        public void SyncReturnsThePolicyRaisesTheEventAndSetsTheKeyHashes()
        {
            // Seeding before Start means the sync for KnownDeviceId is answered as a known device
            // instead of being refused.
            _cloud.SeedKnownDevice();
            _cloud.Start();
            // The two seeds in this policy are what Flags exposes after the sync, and bundleId is
            // what the event's policy must carry.
            File.WriteAllText(Path.Combine(_cloud.Policies, OrgId + ".json"),
                "{\"syncInterval\":60,\"bundleId\":\"1001\",\"logLevel\":\"debug\",\"stopKeySeed\":\"stop-seed-1\",\"uninstallKeySeed\":\"uninstall-seed-1\"}");
            var org = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_dir, "OrgInfo.json")));
            var config = new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            var telemetry = new TelemetryLogging(_dir, '\v', _log, 1024 * 1024, 10 * 1024 * 1024);
            // The known device's config is passed straight in, so no registration takes place and
            // the sync posts at once.
            var sync = new AssetSync(_dir, null, _log, Transport.ConstructTransport(_log, "Transport: "), telemetry,
                new ServiceDeviceKeyProvider(), null, org, config, "", false, new DummyServiceRestarter(_log), null);
            // Supplies empty DNS and SWG figures, so the sync report can be built without a
            // running DNS service.
            sync.SetDnsMetricsProvider(new NotStartedStats());
            SyncResponseData received = null;
            var done = new ManualResetEvent(false);
            // A null toOrg means no organization move is handed back; the handler only captures
            // the policy and signals the wait below.
            sync.NewPolicyOrProfileEvent += (SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrg) =>
            {
                toOrg = null;
                received = policy;
                done.Set();
            };

            sync.Start();
            bool raised = done.WaitOne(30000);
            // Stop runs even when the wait times out, so the sync thread does not outlive the
            // test.
            sync.Stop();

            Assert.True(raised, "no policy event; cloud log:\n" + _cloud.Log);
            Assert.Equal("1001", received.BundleId);
            // Flags is shared; Refresh makes it reread so the values the policy just set are
            // visible here.
            Flags flags = Flags.GetFlags(_log);
            flags.Refresh(_log);
            Assert.Equal("stop-seed-1", flags.CannotStopServiceWithoutKey);
            Assert.Equal("uninstall-seed-1", flags.CannotUninstallServiceWithoutKey);
            // Single throws unless exactly one sync body was stored for this device, so a repeated
            // sync would fail the test.
            string body = File.ReadAllText(Directory.GetFiles(Path.Combine(_cloud.Data, "sync", OrgId, KnownDeviceId)).Single());
            Assert.Contains("\"architecture\":\"x64\"", body);
        }

        [Fact]
        public void ConflictOnCreateLeadsToALookup()
        {
            _cloud.SeedKnownDevice();
            _cloud.Start();
            ConfigData config = Register();

            Assert.Equal(KnownDeviceId, config.DeviceId);
            Assert.Equal(KnownDeviceId, ReadConfigFile().DeviceId);
            // SeedKnownDevice makes the create answer 409. The pattern [^\n]* keeps each match
            // inside one log line, and SpinUntil allows for the cloud writing its log line after
            // the event has fired.
            Assert.True(SpinWait.SpinUntil(() => _cloud.Logged("POST /v3/organizations/" + OrgId + "/roamingdevices[^\n]* 409 "), 5000), _cloud.Log);
            // After the 409, the id comes from a lookup that answered 200, so the known id is kept
            // and nothing new is created.
            Assert.True(SpinWait.SpinUntil(() => _cloud.Logged("GET /v3/organizations/" + OrgId + "/roamingdevices/lookup[^\n]* 200 "), 5000), _cloud.Log);
        }

        /// <summary>
        /// The code has no lookup before a create: the only lookup that can answer 404 after a
        /// successful start is the background verification of a cached Config.json. It is logged
        /// and creates nothing.
        /// </summary>
        [Fact]
        public void UnknownCachedDeviceIsUsedAndItsVerificationGetsA404()
        {
            _cloud.Start();
            // SecureSerialize writes the form that is used without a check first, which is why no
            // POST follows even though the cloud does not know this device.
            File.WriteAllText(Path.Combine(_dir, "Config.json"),
                JSONHandler.SecureSerialize(new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" }));

            // Register also waits for the 404 from the background lookup, so the assertion on POST
            // below runs only after the verification has finished.
            Assert.Equal(KnownDeviceId, Register(() => _cloud.Logged("/lookup\\?[^\n]* 404 ")).DeviceId);
            Assert.False(_cloud.Logged("POST"));
        }

        /// <summary>
        /// A plain JSON Config.json is verified before it is used: an unknown device is not kept,
        /// the device registers anew.
        /// </summary>
        [Fact]
        public void UnknownPlainCachedDeviceIsReplacedByANewRegistration()
        {
            _cloud.Start();
            // Plain Serialize, unlike the test above, produces a file that is verified before use.
            File.WriteAllText(Path.Combine(_dir, "Config.json"),
                JSONHandler.Serialize(new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" }));

            ConfigData config = Register();
            // The cloud does not know the cached id, so the device registers again and receives a
            // fresh id, which then replaces the one in Config.json.
            Assert.NotEqual(KnownDeviceId, config.DeviceId);
            Assert.Equal(config.DeviceId, ReadConfigFile().DeviceId);
        }

        /// <summary>
        /// A policy naming another organization stages the move and hands it back at once; making
        /// it live works in the folder it is given, whichever folder a migrator was last made for.
        /// </summary>
        [Fact]
        public void AnOrganizationMoveIsStagedReportedAndMadeLiveInItsFolder()
        {
            var restarter = new DummyServiceRestarter(_log);
            var migrator = new OrgMigrator(_log, _dir, restarter);
            var org = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_dir, "OrgInfo.json")));
            var config = new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            var sync = new AssetSync(_dir, null, _log, Transport.ConstructTransport(_log, "Transport: "),
                new TelemetryLogging(_dir, '\v', _log, 1024 * 1024, 10 * 1024 * 1024), new ServiceDeviceKeyProvider(), null, org, config, "", false, restarter, null);
            // Binds the migrator to this sync, organization and config, so that the policy below
            // is compared with org's own organization id.
            migrator.ApplyRegistrationDetails(sync, org, config);
            var policy = new SyncResponseData { OrgInfo = new OrgInfoData { OrganizationId = "5678", UserId = "43", Fingerprint = "fp2" } };

            // OrgInfo names 5678, which differs from the org in OrgInfo.json, so the move is
            // staged and handed back in toOrg.
            migrator.ApplyPolicyAndProfile(policy, null, false, out OrgInfoData toOrg);
            Assert.Equal("5678", toOrg.OrganizationId);

            // A second migrator, built for an unrelated folder, checks that making the move live
            // depends only on the folder passed to UnmarkMigrationOrgInfoNew.
            new OrgMigrator(_log, TestDirs.Make(), restarter);
            Assert.True(OrgMigrator.UnmarkMigrationOrgInfoNew(true, _log, _dir));
            // After the staged info is made live, OrgInfo.json in _dir names 5678.
            Assert.Equal("5678", JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_dir, "OrgInfo.json"))).OrganizationId);
        }

        [Fact]
        public void ConfigWhoseBlobDoesNotMatchIsRefused()
        {
            string secured = JSONHandler.SecureSerialize(new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" });

            Assert.Equal(KnownDeviceId, JSONHandler.SecureDeserialize<ConfigData>(secured).DeviceId);
            // Replace only alters the text if the id appears readably in the secured string.
            // Changing it to another 16-character id leaves the blob unmatched, so deserializing
            // throws ArgumentException.
            Assert.Throws<ArgumentException>(() => JSONHandler.SecureDeserialize<ConfigData>(secured.Replace(KnownDeviceId, "0123456789ABCDEE")));
        }

        [Fact]
        public void TransportTreats200And201AsSuccessAndAnythingElseAsFailure()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                // Once Stop is called, GetContext throws; the empty catch swallows that exception,
                // along with any failure from int.Parse, and the IsListening check then ends the
                // loop.
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        // The request path is the status to answer with: a POST to /404 gets 404.
                        context.Response.StatusCode = int.Parse(context.Request.Url.AbsolutePath.Trim('/'));
                        context.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            Transport transport = Transport.ConstructTransport(_log, "Transport: ");

            // Only SendWebPOST's bool result is judged; the reply and json outputs are ignored.
            Func<int, bool> post = status => transport.SendWebPOST("http://127.0.0.1:" + port + "/" + status, false, "{}", out string reply, out bool json);
            // ToArray makes the five POSTs run in order, and all of them finish before the
            // listener is stopped.
            bool[] results = new[] { 200, 201, 204, 404, 500 }.Select(post).ToArray();
            listener.Stop();

            // Only 200 and 201 count as success; 204, like the error codes, counts as failure.
            Assert.Equal(new[] { true, true, false, false, false }, results);
        }

        /// <summary>
        /// Waits up to 30 s for the completion event, then up to 20 s for thenWaitFor. Stop always
        /// runs, and the assertion carries the cloud log so a failure shows what was requested.
        /// </summary>
        private ConfigData Register(Func<bool> thenWaitFor = null)
        {
            var restarter = new DummyServiceRestarter(_log);
            var registration = new DeviceRegistration(_log, _dir, Transport.ConstructTransport(_log, "Transport: "),
                new OrgMigrator(_log, _dir, restarter), new ServiceDeviceKeyProvider(), "", restarter);
            ConfigData registered = null;
            var done = new ManualResetEvent(false);
            registration.deviceRegistrationCompleted += (org, config) =>
            {
                registered = config;
                done.Set();
            };

            registration.Start();
            // Because && short-circuits, thenWaitFor is polled only after the event has fired.
            bool completed = done.WaitOne(30000) && (thenWaitFor == null || SpinWait.SpinUntil(thenWaitFor, 20000));
            registration.Stop();

            Assert.True(completed, "registration did not complete; cloud log:\n" + _cloud.Log);
            return registered;
        }

        private ConfigData ReadConfigFile()
        {
            // SecureDeserialize throws ArgumentException if the file's blob does not match its
            // content, as ConfigWhoseBlobDoesNotMatchIsRefused shows.
            return JSONHandler.SecureDeserialize<ConfigData>(File.ReadAllText(Path.Combine(_dir, "Config.json")));
        }

        /// <summary>
        /// Internal rather than private, so ServiceJobsTests and UpgradeTests can hand their syncs
        /// the same empty stats.
        /// </summary>
        internal class NotStartedStats : IDnsProtectionStatsProvider
        {
            public DnsProtectionStats GetStats4()
            {
                return new DnsProtectionStats();
            }

            public DnsProtectionStats GetStats6()
            {
                return new DnsProtectionStats();
            }

            public void GetSwgStatusAndMetrics(out string swgStatus, out string swgMetrics)
            {
                swgStatus = string.Empty;
                swgMetrics = string.Empty;
            }

            public string GetDotNetFrameworkVersion()
            {
                return string.Empty;
            }
        }
    }
}
