using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Core;
using Xunit;

namespace ERC.Tests
{
    public class ServiceJobsTests
    {
        private class RecordingRestarter : IServiceRestarter
        {
            public readonly List<bool> Requests = new List<bool>();

            public void TriggerRestart(bool restart)
            {
                lock (Requests)
                {
                    Requests.Add(restart);
                }
            }
        }

        [Fact]
        public void PolicyThatTurnsDnsProtectionOffAsksForARestart()
        {
            string dir = TestDirs.Make();
            using (var cloud = new CloudStandIn())
            {
                CloudStandIn.WriteOrgInfo(dir);
                cloud.SeedKnownDevice();
                string policy = Path.Combine(cloud.Policies, CloudStandIn.OrgId + ".json");
                File.WriteAllText(policy, "{\"syncInterval\":60,\"enableDns4\":true,\"enableDns6\":true}");
                cloud.Start();
                var log = new Logging("test", dir, true, false, false);
                var restarter = new RecordingRestarter();
                var sync = new AssetSync(dir, null, log, Transport.ConstructTransport(log, "Transport: "),
                    new TelemetryLogging(dir, '\v', log, 1024 * 1024, 10 * 1024 * 1024), new ServiceDeviceKeyProvider(), null,
                    JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(dir, "OrgInfo.json"))),
                    new ConfigData { DeviceId = CloudStandIn.KnownDeviceId, OriginId = "100000001", ProfileHost = "h" },
                    "", false, restarter, null);
                sync.SetDnsMetricsProvider(new RegistrationSyncTests.NotStartedStats());
                var policies = new AutoResetEvent(false);
                sync.NewPolicyOrProfileEvent += (SyncResponseData p, RoamingDeviceProfileResponseData r, bool n, out OrgInfoData o) =>
                {
                    o = null;
                    policies.Set();
                };

                sync.Start();
                Assert.True(policies.WaitOne(30000), cloud.Log);
                int before = restarter.Requests.Count;
                File.WriteAllText(policy, "{\"syncInterval\":60,\"enableDns4\":false,\"enableDns6\":true}");
                sync.ForceSynchronize();
                Assert.True(policies.WaitOne(30000), cloud.Log);
                sync.Stop();
                log.MyDispose();

                Assert.Equal(new[] { true }, restarter.Requests.Skip(before));
            }
        }

        [Fact]
        public void CrashWritesADumpAndTheCleanUpKeepsTheNewest()
        {
            string dumps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC", "Dumps");
            bool madeFolder = !Directory.Exists(dumps);
            Directory.CreateDirectory(dumps);
            string[] before = Directory.GetFiles(dumps);
            for (int day = 1; day <= 5; day++)
            {
                File.WriteAllText(Path.Combine(dumps, "PririRenERC_2026010" + day + "_120000.mdmp"), "old");
            }

            CrashHandler.CreateMiniDump("PririRen\\ERC");
            CrashHandler.cleanupDumpDirectory(5, 30);

            string[] left = Directory.GetFiles(dumps).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(5, left.Length);
            Assert.DoesNotContain("PririRenERC_20260101_120000.mdmp", left);
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(dumps, left.Last())));
            foreach (string made in Directory.GetFiles(dumps).Except(before))
            {
                File.Delete(made);
            }
            if (madeFolder)
            {
                Directory.Delete(dumps);
            }
        }
    }
}
