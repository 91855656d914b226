/*
 * Runs AssetSync, UpgradeDownloader and ServiceUpgrader together, the way the service wires them
 * after registration. Start writes a policy that points the manifest and download paths at one
 * track on the cloud, then creates the three objects; the sync is started last, so the policy
 * reaches a downloader and upgrader that are already running. The tests judge the outcome from
 * test.log, the cloud log, the msiexec.exe.log record and IsUpgradeReady. Dispose stops the
 * upgrader, the downloader, the downloader's private timer and the sync. It then restores the
 * current directory and STUB_RECORD_DIR, removes the skip flag and refreshes Flags.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Core;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// UpgradeDownloader and ServiceUpgrader against stubs/Cloud, with a policy naming its manifest.
    /// The current directory is stubs/bin, where the upgrader finds the msiexec.exe stand-in (under
    /// Mono Environment.SystemDirectory is ""), which records its command line in STUB_RECORD_DIR.
    /// </summary>
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// A version of 9.9.9 lets NewerVersionIsDownloadedCheckedAndInstalled count on this
        /// installer being newer than the running version.
        /// </summary>
        private const string Installer = "RoamingClient_WIN_9.9.9.msi";
        private static readonly byte[] s_content = Encoding.ASCII.GetBytes("installer 9.9.9");
        private readonly string _dir = TestDirs.Make();
        private readonly string _records = TestDirs.Make();
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        private readonly string _oldRecords = Environment.GetEnvironmentVariable("STUB_RECORD_DIR");
        private readonly CloudStandIn _cloud = new CloudStandIn();
        private readonly Logging _log;
        private AssetSync _sync;
        private UpgradeDownloader _downloader;
        private ServiceUpgrader _upgrader;

        public UpgradeTests()
        {
            _log = new Logging("test", _dir, true, false, false);
            _log.SetLogging(LogType.DEBUG);
            CloudStandIn.WriteOrgInfo(_dir);
            _cloud.SeedKnownDevice();
            // Pointing Flags at _dir and refreshing it means skip_upgrades.flag is read from this
            // test's folder only.
            Flags.FlagFolder = _dir;
            Flags.GetFlags(_log).Refresh(_log);
            Environment.CurrentDirectory = Path.Combine(CloudStandIn.Root, "stubs", "bin");
            Environment.SetEnvironmentVariable("STUB_RECORD_DIR", _records);
        }

        public void Dispose()
        {
            // _upgrader is set only when Start ran, and Start also created the downloader and the
            // sync.
            if (_upgrader != null)
            {
                _upgrader.Stop();
                _downloader.Stop();
                // Stop does not stop the timer that starts the periodic downloads minutes later.
                ((System.Timers.Timer)typeof(UpgradeDownloader).GetField("_downloadInitiatorTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_downloader)).Stop();
                _sync.Stop();
            }
            _cloud.Dispose();
            Environment.CurrentDirectory = _oldDirectory;
            Environment.SetEnvironmentVariable("STUB_RECORD_DIR", _oldRecords);
            // Flags is shared, so the skip flag is removed and Flags refreshed, so that skipping
            // does not carry into later tests.
            File.Delete(Path.Combine(_dir, "skip_upgrades.flag"));
            Flags.GetFlags(_log).Refresh(_log);
            _log.MyDispose();
        }

        private string MsiexecLog
        {
            get { return Path.Combine(_records, "msiexec.exe.log"); }
        }

        [Fact]
        public void NewerVersionIsDownloadedCheckedAndInstalled()
        {
            PutFile("test", Installer, s_content);
            Start("test");

            Assert.True(SpinWait.SpinUntil(() => File.Exists(MsiexecLog), 30000), "msiexec not run; log:\n" + LogText() + "\ncloud:\n" + _cloud.Log);
            string upgrade = Path.Combine(_dir, "Upgrades", Installer);
            // The upgrader runs a quiet install without a restart, from the file in the Upgrades
            // folder, and passes a log path after /l.
            Assert.StartsWith("/qn /norestart /i " + upgrade + " /l ", File.ReadAllLines(MsiexecLog)[0]);
            Assert.Equal(s_content, File.ReadAllBytes(upgrade));
            // The downloader reports the upgrade as ready only after the checksum has passed.
            Assert.True(_downloader.IsUpgradeReady());
            string log = LogText();
            Assert.Contains("Manifest downloaded successfully", log);
            Assert.Contains("Download passed checksum", log);
            Assert.Contains("Authenticode validated", log);
            // Once the periodic download timer runs, a policy's interval of zero leaves it running.
            typeof(UpgradeDownloader).GetMethod("m_InitiateDownloadTimer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_downloader, new object[] { null, null });
            _downloader.ChangeInterval(0);
        }

        [Fact]
        public void FileWhoseSha1DoesNotMatchIsThrownAway()
        {
            PutFile("test", Installer, s_content);
            // This manifest takes the place of the one the cloud would give. Its SHA1 field does
            // not match the content, so the download is rejected.
            PutFile("test", "manifest.json", Encoding.ASCII.GetBytes("{\"nextVersion\":\"9.9.9\",\"downloadFilename\":\"" + Installer
                + "\",\"downloadSHA1\":\"" + new string('0', 40) + "\"}"));
            Start("test");

            WaitForLog("Checksum not verified!");
            Assert.False(_downloader.IsUpgradeReady());
            // One that reaches the upgrade folder anyway is deleted by the upgrader, not installed.
            string upgrade = Path.Combine(_dir, "Upgrades", Installer);
            // Writing a .part file and then moving it means the upgrader never sees a half-written
            // installer.
            File.WriteAllBytes(upgrade + ".part", s_content);
            File.Move(upgrade + ".part", upgrade);
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(upgrade), 10000), LogText());
            Assert.Contains("failed manifest SHA1 validation; deleting archive", LogText());
            Assert.False(File.Exists(MsiexecLog));
        }

        /// <summary>
        /// The code downgrades to an older manifest version unless the track is a locked one.
        /// </summary>
        [Fact]
        public void OlderVersionOnALockedTrackIsNotDownloaded()
        {
            // On the test_lock track only an older installer exists.
            PutFile("test_lock", "RoamingClient_WIN_0.9.0.msi", s_content);
            Start("test_lock");

            WaitForLog("We will NOT perform a downgrade based on version numbers and locked track");
            // A second's grace, so that a download which would have followed the log line would
            // show up in the cloud log.
            Thread.Sleep(1000);
            Assert.DoesNotContain("GET /upgrade/win/test_lock/RoamingClient", _cloud.Log);
            Assert.False(_downloader.IsUpgradeReady());
            // A ManifestHandler built with null has no manifest to compare, so comparing against
            // the running version gives Error.
            Assert.Equal(ManifestHandler.IsNewer.Error, new ManifestHandler(null).CompareCurrentVersionToManifest(VersionInfo.FullVersion));
        }

        [Fact]
        public void SkipUpgradesFlagStopsTheDownload()
        {
            // Written and refreshed before Start, so the skip is already in effect when the first
            // policy arrives.
            File.WriteAllText(Path.Combine(_dir, "skip_upgrades.flag"), string.Empty);
            Flags.GetFlags(_log).Refresh(_log);
            PutFile("test", Installer, s_content);
            Start("test");

            WaitForLog("Skipping upgrade due to flag");
            Assert.DoesNotContain("GET /upgrade/win/test/RoamingClient", _cloud.Log);
            Assert.False(_downloader.IsUpgradeReady());
        }

        private void PutFile(string track, string name, byte[] content)
        {
            string folder = Path.Combine(_cloud.Files, "upgrade", "win", track);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), content);
        }

        /// <summary>
        /// As the service does after registration; the upgrader checks every 300 ms, not every 2 minutes.
        /// </summary>
        private void Start(string track)
        {
            // The URL uses the API host name, which the test network sends to the cloud.
            string url = "https://api.pririren.com/upgrade/win/" + track + "/";
            // With downloadInterval at 0 and upgradeWhenReady at true, one download runs and the
            // upgrader installs as soon as the file is ready.
            File.WriteAllText(Path.Combine(_cloud.Policies, CloudStandIn.OrgId + ".json"), "{\"syncInterval\":60,\"downloadInterval\":0,\"upgradeWhenReady\":true,"
                + "\"manifestUrl\":\"" + url + "manifest.json\",\"downloadPath\":\"" + url + "\"}");
            _cloud.Start();
            var org = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_dir, "OrgInfo.json")));
            var config = new ConfigData { DeviceId = CloudStandIn.KnownDeviceId, OriginId = "100000001", ProfileHost = "h" };
            Transport transport = Transport.ConstructTransport(_log, "Transport: ");
            var telemetry = new TelemetryLogging(_dir, '\v', _log, 1024 * 1024, 10 * 1024 * 1024);
            _sync = new AssetSync(_dir, null, _log, transport, telemetry, new ServiceDeviceKeyProvider(), null, org, config, "", false,
                new DummyServiceRestarter(_log), null);
            _sync.SetDnsMetricsProvider(new RegistrationSyncTests.NotStartedStats());
            _downloader = new UpgradeDownloader(_log, _sync, transport, _dir);
            _downloader.Start(org, config);
            _upgrader = new ServiceUpgrader(_log, telemetry, _dir, _sync, _downloader, false);
            ((System.Timers.Timer)typeof(ServiceUpgrader).GetField("_upgradeTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_upgrader)).Interval = 300;
            _upgrader.Start(org, config);
            // The sync takes the downloader as its upgrade stats source before it starts
            // reporting.
            _sync.SetUpgradeStatsProvider(_downloader);
            _sync.Start();
        }

        private void WaitForLog(string text)
        {
            Assert.True(SpinWait.SpinUntil(() => LogText().Contains(text), 30000), "no \"" + text + "\" in log:\n" + LogText() + "\ncloud:\n" + _cloud.Log);
        }

        private string LogText()
        {
            // ReadShared is used because the Logging instance still holds test.log open.
            return TestDirs.ReadShared(Path.Combine(_dir, "test.log"));
        }
    }
}
