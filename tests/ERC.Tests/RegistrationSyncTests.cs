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
        private const string OrgId = "1234";
        private const string KnownDeviceId = "0123456789ABCDEF";
        private static readonly string s_root = FindRoot();
        private static readonly string s_certs = MakeTrustedCertificate();
        private readonly string _dir = TestDirs.Make();
        private readonly string _cloudData = TestDirs.Make();
        private readonly string _policies = TestDirs.Make();
        private readonly StringBuilder _cloudLog = new StringBuilder();
        private readonly Logging _log;
        private Process _cloud;

        public RegistrationSyncTests()
        {
            _log = new Logging("test", _dir, true, false, false);
            _log.SetLogging(LogType.DEBUG);
            File.WriteAllText(Path.Combine(_dir, "OrgInfo.json"), "{\"organizationId\":\"" + OrgId + "\",\"userId\":\"42\",\"fingerprint\":\"fp1\"}");
        }

        public void Dispose()
        {
            if (_cloud != null && !_cloud.HasExited)
            {
                _cloud.Kill();
                _cloud.WaitForExit();
            }
            _log.MyDispose();
        }

        [Fact]
        public void RegistrationWritesConfigWithTheNewDeviceId()
        {
            StartCloud();
            ConfigData config = Register();

            string created = File.ReadAllText(Path.Combine(_cloudData, "devices.json"));
            Assert.Contains("\"" + config.DeviceId + "\"", created);
            Assert.Equal(config.DeviceId, ReadConfigFile().DeviceId);
        }

        [Fact]
        public void SyncReturnsThePolicyRaisesTheEventAndSetsTheKeyHashes()
        {
            StartCloud(seedKnownDevice: true);
            File.WriteAllText(Path.Combine(_policies, OrgId + ".json"),
                "{\"syncInterval\":60,\"bundleId\":\"1001\",\"logLevel\":\"debug\",\"stopKeySeed\":\"stop-seed-1\",\"uninstallKeySeed\":\"uninstall-seed-1\"}");
            var org = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_dir, "OrgInfo.json")));
            var config = new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            var telemetry = new TelemetryLogging(_dir, '\v', _log, 1024 * 1024, 10 * 1024 * 1024);
            var sync = new AssetSync(_dir, null, _log, Transport.ConstructTransport(_log, "Transport: "), telemetry,
                new ServiceDeviceKeyProvider(), null, org, config, "", false, new DummyServiceRestarter(_log), null);
            sync.SetDnsMetricsProvider(new NotStartedStats());
            SyncResponseData received = null;
            var done = new ManualResetEvent(false);
            sync.NewPolicyOrProfileEvent += (SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrg) =>
            {
                toOrg = null;
                received = policy;
                done.Set();
            };

            sync.Start();
            bool raised = done.WaitOne(30000);
            sync.Stop();

            Assert.True(raised, "no policy event; cloud log:\n" + _cloudLog);
            Assert.Equal("1001", received.BundleId);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC\Restrictions"))
            {
                Assert.Equal("stop-seed-1", key.GetValue("StopHash"));
                Assert.Equal("uninstall-seed-1", key.GetValue("UninstallHash"));
            }
            string body = File.ReadAllText(Directory.GetFiles(Path.Combine(_cloudData, "sync", OrgId, KnownDeviceId)).Single());
            Assert.Contains("\"architecture\":\"x64\"", body);
        }

        [Fact]
        public void ConflictOnCreateLeadsToALookup()
        {
            StartCloud(seedKnownDevice: true);
            ConfigData config = Register();

            Assert.Equal(KnownDeviceId, config.DeviceId);
            Assert.Equal(KnownDeviceId, ReadConfigFile().DeviceId);
            Assert.True(Logged("POST /v3/organizations/" + OrgId + "/roamingdevices[^\n]* 409 "), _cloudLog.ToString());
            Assert.True(Logged("GET /v3/organizations/" + OrgId + "/roamingdevices/lookup[^\n]* 200 "), _cloudLog.ToString());
        }

        /// <summary>
        /// The code has no lookup before a create: the only lookup that can answer 404 after a
        /// successful start is the background verification of a cached Config.json. It is logged
        /// and creates nothing.
        /// </summary>
        [Fact]
        public void UnknownCachedDeviceIsUsedAndItsVerificationGetsA404()
        {
            StartCloud();
            File.WriteAllText(Path.Combine(_dir, "Config.json"),
                JSONHandler.SecureSerialize(new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" }));

            Assert.Equal(KnownDeviceId, Register(() => Logged("/lookup\\?[^\n]* 404 ")).DeviceId);
            Assert.False(Logged("POST"));
        }

        [Fact]
        public void ConfigWhoseBlobDoesNotMatchIsRefused()
        {
            string secured = JSONHandler.SecureSerialize(new ConfigData { DeviceId = KnownDeviceId, OriginId = "100000001", ProfileHost = "h" });

            Assert.Equal(KnownDeviceId, JSONHandler.SecureDeserialize<ConfigData>(secured).DeviceId);
            Assert.Throws<ArgumentException>(() => JSONHandler.SecureDeserialize<ConfigData>(secured.Replace(KnownDeviceId, "0123456789ABCDEE")));
        }

        [Fact]
        public void TransportTreats200And201AsSuccessAndAnythingElseAsFailure()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.StatusCode = int.Parse(context.Request.Url.AbsolutePath.Trim('/'));
                        context.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            Transport transport = Transport.ConstructTransport(_log, "Transport: ");

            Func<int, bool> post = status => transport.SendWebPOST("http://127.0.0.1:" + port + "/" + status, false, "{}", out string reply, out bool json);
            bool[] results = new[] { 200, 201, 204, 404, 500 }.Select(post).ToArray();
            listener.Stop();

            Assert.Equal(new[] { true, true, false, false, false }, results);
        }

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
            bool completed = done.WaitOne(30000) && (thenWaitFor == null || SpinWait.SpinUntil(thenWaitFor, 20000));
            registration.Stop();

            Assert.True(completed, "registration did not complete; cloud log:\n" + _cloudLog);
            return registered;
        }

        private ConfigData ReadConfigFile()
        {
            return JSONHandler.SecureDeserialize<ConfigData>(File.ReadAllText(Path.Combine(_dir, "Config.json")));
        }

        private bool Logged(string pattern)
        {
            lock (_cloudLog)
            {
                return Regex.IsMatch(_cloudLog.ToString(), pattern);
            }
        }

        private void StartCloud(bool seedKnownDevice = false)
        {
            Assert.True(File.ReadAllText("/etc/hosts").Contains(" api.pririren.com"), "run the tests through tests/run.sh (its own network namespace)");
            if (seedKnownDevice)
            {
                File.WriteAllText(Path.Combine(_cloudData, "devices.json"), "{\"" + KnownDeviceId + "\":{\"orgId\":\"" + OrgId + "\",\"deviceKey\":\""
                    + Environment.MachineName + "\",\"fingerprint\":\"fp1\",\"originId\":\"100000001\",\"profileHostname\":\"h\"}}");
            }
            var listening = new ManualResetEvent(false);
            _cloud = new Process
            {
                StartInfo = new ProcessStartInfo("python3", string.Join(" ", Path.Combine(s_root, "stubs/Cloud/cloud.py"),
                    "--https-port 443 --http-port 0 --cert", Path.Combine(s_certs, "server.pem"), "--key", Path.Combine(s_certs, "server.key"),
                    "--data", _cloudData, "--policy-dir", _policies))
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                }
            };
            _cloud.ErrorDataReceived += (sender, line) =>
            {
                lock (_cloudLog)
                {
                    _cloudLog.AppendLine(line.Data);
                }
                if (line.Data != null && line.Data.Contains("listening on https"))
                {
                    listening.Set();
                }
            };
            _cloud.Start();
            _cloud.BeginErrorReadLine();
            Assert.True(listening.WaitOne(10000), "cloud stand-in did not start:\n" + _cloudLog);
        }

        /// <summary>
        /// Makes the stand-in's CA and server certificate once per run and trusts the CA in Mono's
        /// user store, moved to a folder of this run before any TLS use.
        /// </summary>
        private static string MakeTrustedCertificate()
        {
            string certs = TestDirs.Make();
            var make = new ProcessStartInfo("sh", string.Join(" ", Path.Combine(s_root, "stubs/Cloud/make-cert.sh"), certs, "api.pririren.com", "sync.hydra.pririren.com"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process.Start(make).StandardOutput.ReadToEnd();
            string config = TestDirs.Make();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            string ca = Directory.GetFiles(certs, "*.0").Single();
            File.Copy(ca, Path.Combine(trust, Path.GetFileName(ca)));
            return certs;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ERC.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        private class NotStartedStats : IDnsProtectionStatsProvider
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
