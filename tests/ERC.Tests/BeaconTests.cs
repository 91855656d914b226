using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Core;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// The service and probe beacons, made as ERCService makes them, uploading to stubs/Cloud at
    /// the URL of the policy's beacon config. Their timers tick every second instead of every
    /// 60 s or more.
    /// </summary>
    public class BeaconTests : IDisposable
    {
        private const string BeaconUrl = "https://api.pririren.com/beacon/upload";
        private readonly string _dir = TestDirs.Make();
        private readonly CloudStandIn _cloud = new CloudStandIn();
        private readonly Logging _log;
        private ServiceBeacon _serviceBeacon;
        private TelemetryBeacon _probeBeacon;
        private TelemetryLogging _telemetry;

        /// <summary>
        /// Sets the protected upload timer after the base constructor, so it ticks every second
        /// whatever interval was passed in.
        /// </summary>
        private class QuickServiceBeacon : ServiceBeacon
        {
            public QuickServiceBeacon(Logging logger, string dir, string beaconDir, RotatingFileLogAppender appender, bool write, bool send, double interval)
                : base(logger, dir, beaconDir, appender, write, send, interval)
            {
                _uploadTimer.Interval = 1000;
            }
        }

        private class QuickTelemetryBeacon : TelemetryBeacon
        {
            public QuickTelemetryBeacon(Logging logger, string dir, string beaconDir, bool send, double interval)
                : base(logger, dir, beaconDir, send, interval)
            {
                _uploadTimer.Interval = 1000;
            }
        }

        public BeaconTests()
        {
            // The name gives the log file ERCService.log, which Dispose reads to count suspend and
            // resume lines.
            _log = new Logging("ERCService", _dir, true, true, false);
            _log.SetLogging(LogType.DEBUG);
            _cloud.SeedKnownDevice();
            File.WriteAllText(Path.Combine(_cloud.Policies, CloudStandIn.OrgId + ".json"), Policy(BeaconUrl, true));
            _cloud.Start();
        }

        public void Dispose()
        {
            // The beacons go first so no new upload begins during the waits below.
            _serviceBeacon.Dispose();
            _probeBeacon.Dispose();
            // A probe upload still under way restarts telemetry logging just after it logs so;
            // stopping it at the same time races that restart.
            SpinWait.SpinUntil(() =>
            {
                // Equal counts mean every suspend has had its resume. The 10-second wait's result
                // is ignored, so teardown continues even if they never match.
                string log = TestDirs.ReadShared(Path.Combine(_dir, "ERCService.log"));
                return Regex.Matches(log, "suspending telemetry").Count == Regex.Matches(log, "resuming telemetry").Count;
            }, 10000);
            Thread.Sleep(500);
            _telemetry.StopLogging();
            _log.MyDispose();
            _cloud.Dispose();
        }

        [Fact]
        public void ServiceLogAndTelemetryAreUploadedWithOrgDeviceAndType()
        {
            StartBeacons(Policy(BeaconUrl, true));
            string device = Path.Combine(_cloud.Data, "beacon", CloudStandIn.OrgId, CloudStandIn.KnownDeviceId);

            // Waits up to 20 seconds for both a service upload holding the test's log line and a
            // probe upload starting with the service-up telemetry prefix.
            Assert.True(SpinWait.SpinUntil(() => Uploaded(device, "service").Any(f => f.Contains("beacon test line"))
                && Uploaded(device, "probe").Any(f => f.StartsWith("up | win | ")), 20000), "no uploads; cloud log:\n" + _cloud.Log);
            string prefix = CloudStandIn.OrgId + "." + CloudStandIn.KnownDeviceId + ".";
            // Every stored file, in any subfolder, must be named with the org id, then the device
            // id, each followed by a dot.
            Assert.All(Directory.GetFiles(device, "*", SearchOption.AllDirectories), f => Assert.StartsWith(prefix, Path.GetFileName(f)));
            // Checks that the upload was preceded by a HEAD on the upload path that got a 200.
            Assert.True(SpinWait.SpinUntil(() => _cloud.Logged("HEAD /beacon/upload [^\n]* 200 "), 5000), _cloud.Log);
        }

        [Fact]
        public void AFailedHeadMeansNoPost()
        {
            StartBeacons(Policy("https://api.pririren.com/no-beacon-here", true));

            // two ticks of each beacon
            Assert.True(SpinWait.SpinUntil(() => Regex.Matches(_cloud.Log, "HEAD /no-beacon-here [^\n]* 404 ").Count >= 4, 20000), _cloud.Log);
            Assert.False(_cloud.Logged("POST"), _cloud.Log);
            // Failed checks still leave the telemetry line in the local probe.log.
            Assert.Contains("up | win | ", File.ReadAllText(Path.Combine(_probeBeacon.LogFileDirectory, "probe.log")));
        }

        [Fact]
        public void NothingIsSentWhenSendingIsOff()
        {
            StartBeacons(Policy(BeaconUrl, false));
            // About three one-second ticks of each beacon.
            Thread.Sleep(3500);

            // No request path containing "beacon" may appear at all, so not even a HEAD was sent.
            Assert.False(_cloud.Logged("beacon"), _cloud.Log);
            Assert.Contains("up | win | ", File.ReadAllText(Path.Combine(_probeBeacon.LogFileDirectory, "probe.log")));
        }

        private static string Policy(string url, bool send)
        {
            // Log sending and telemetry sending both follow send, while both write flags stay
            // true; that is why probe.log is written in every test.
            return "{\"syncInterval\":60,\"bundleId\":\"1001\",\"beaconConfig\":{\"apiUrl\":\"" + url + "\",\"sendLogs\":" + (send ? "true" : "false")
                + ",\"writeLogs\":true,\"sendLogsInterval\":300},\"telemetryConfig\":{\"write\":true,\"send\":" + (send ? "true" : "false") + "}}";
        }

        /// <summary>
        /// As ERCService.OnStart makes the beacons and telemetry, then as a registration and a
        /// policy (AssetSync reconfigures the telemetry, the beacons get the policy event) do.
        /// </summary>
        private void StartBeacons(string policyJson)
        {
            // Both configs are loaded from the test directory before any policy arrives, as at
            // service start.
            TelemetryConfig telemetryConfig = TelemetryBeacon.LoadTelemetryConfig(_log, _dir);
            BeaconConfig beaconConfig = ServiceBeacon.LoadBeaconConfig(_log, _dir);
            _serviceBeacon = new QuickServiceBeacon(_log, _dir, _log.BeaconDirectory, _log.GetBeaconAppender(),
                beaconConfig.WriteLogs, beaconConfig.SendLogs, beaconConfig.SendLogsInterval);
            _probeBeacon = new QuickTelemetryBeacon(_log, _dir, _log.BeaconDirectory, telemetryConfig.ShouldSend, beaconConfig.SendLogsInterval);
            _telemetry = new TelemetryLogging(_probeBeacon.LogFileDirectory, '\v', _log, 1572864L, 10485760L);
            // The probe beacon is given the telemetry logger before logging starts; this is the
            // logger it suspends and resumes around uploads.
            _probeBeacon.SetTelemetryLogger(_telemetry);
            _telemetry.Reconfigure(telemetryConfig);
            _telemetry.StartLogging();

            var org = new OrgInfoData { OrganizationId = CloudStandIn.OrgId };
            var config = new ConfigData { DeviceId = CloudStandIn.KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            // Org and device ids are set before the policy, so uploads are filed under the known
            // device.
            _serviceBeacon.SetOrgConfig(org, config);
            _probeBeacon.SetOrgConfig(org, config);
            SyncResponseData policy = JSONHandler.Deserialize<SyncResponseData>(policyJson);
            _telemetry.Reconfigure(policy.TelemetryConfig);
            _serviceBeacon.ApplyPolicyAndProfile(policy, null, false);
            _probeBeacon.ApplyPolicyAndProfile(policy, null, false);

            // These are the two lines the first test looks for in the uploads.
            _log.LogInfo("beacon test line");
            _telemetry.Log(new ServiceUpTelemetry().ToString());
        }

        private static string[] Uploaded(string device, string type)
        {
            string dir = Path.Combine(device, type);
            // A missing folder gives an empty array instead of throwing, so SpinUntil can keep
            // polling before the first upload.
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).ToArray() : new string[0];
        }
    }
}
