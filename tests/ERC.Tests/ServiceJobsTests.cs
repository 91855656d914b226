/*
 * Covers jobs the service sync carries out beyond returning a policy: asking for a restart when a
 * policy turns DNS protection off, applying the service recovery options, and creating and pruning
 * crash dumps. MakeSync builds an AssetSync for the cloud's known device and sets an
 * AutoResetEvent on each policy it receives, so a test can wait for one policy at a time. Each
 * test makes its own folder and its own CloudStandIn, and restores STUB_RECORD_DIR and the dump
 * folder to how it found them.
 */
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
        /// <summary>
        /// Keeps every TriggerRestart argument in the order the calls came. The lock covers calls
        /// that arrive on the sync's own thread.
        /// </summary>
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

        /// <summary>
        /// Without a restarter, as in the plug-in, the sync of such a policy still completes.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PolicyThatTurnsDnsProtectionOffAsksForARestart(bool withRestarter)
        {
            string dir = TestDirs.Make();
            using (var cloud = new CloudStandIn())
            {
                CloudStandIn.WriteOrgInfo(dir);
                cloud.SeedKnownDevice();
                string policy = Path.Combine(cloud.Policies, CloudStandIn.OrgId + ".json");
                // The first policy turns both address families on, which sets the baseline that
                // the second policy is compared against.
                File.WriteAllText(policy, "{\"syncInterval\":60,\"enableDns4\":true,\"enableDns6\":true}");
                cloud.Start();
                var log = new Logging("test", dir, true, false, false);
                var restarter = withRestarter ? new RecordingRestarter() : null;
                var policies = new AutoResetEvent(false);
                AssetSync sync = MakeSync(dir, log, restarter, null, policies);

                sync.Start();
                Assert.True(policies.WaitOne(30000), cloud.Log);
                // Only requests made after the policy change are compared, so any made while the
                // first policy was applied are left out.
                int before = withRestarter ? restarter.Requests.Count : 0;
                File.WriteAllText(policy, "{\"syncInterval\":60,\"enableDns4\":false,\"enableDns6\":true}");
                // Each WaitOne resets the AutoResetEvent, so the second wait can only succeed once
                // the forced sync has delivered a new policy.
                sync.ForceSynchronize();
                Assert.True(policies.WaitOne(30000), cloud.Log);
                sync.Stop();
                log.MyDispose();

                if (withRestarter)
                {
                    // Turning DNS4 off gives exactly one request, and that request has restart set
                    // to true. With a null restarter, the test only checks that both syncs
                    // complete.
                    Assert.Equal(new[] { true }, restarter.Requests.Skip(before));
                }
            }
        }

        /// <summary>
        /// The service's sync of the known device; policies is set on each policy received.
        /// </summary>
        private static AssetSync MakeSync(string dir, Logging log, IServiceRestarter restarter, IServiceRecoveryModifier recoveryModifier, AutoResetEvent policies)
        {
            // recoveryModifier may be null, as in the restart test, and then no recovery options
            // are applied.
            var sync = new AssetSync(dir, null, log, Transport.ConstructTransport(log, "Transport: "),
                new TelemetryLogging(dir, '\v', log, 1024 * 1024, 10 * 1024 * 1024), new ServiceDeviceKeyProvider(), recoveryModifier,
                JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(dir, "OrgInfo.json"))),
                new ConfigData { DeviceId = CloudStandIn.KnownDeviceId, OriginId = "100000001", ProfileHost = "h" },
                "", false, restarter, null);
            sync.SetDnsMetricsProvider(new RegistrationSyncTests.NotStartedStats());
            sync.NewPolicyOrProfileEvent += (SyncResponseData p, RoamingDeviceProfileResponseData r, bool n, out OrgInfoData o) =>
            {
                o = null;
                policies.Set();
            };
            return sync;
        }

        [Fact]
        public void FirstSyncAppliesTheRecoveryOptionsOfThePolicyOrTheFlag()
        {
            string dir = TestDirs.Make();
            string records = TestDirs.Make();
            // The old value is kept so that the finally block can restore it for the other tests.
            string oldRecords = Environment.GetEnvironmentVariable("STUB_RECORD_DIR");
            string scLog = Path.Combine(records, "sc.exe.log");
            // Each sc.exe call is recorded as one line of sc.exe.log in this folder.
            Environment.SetEnvironmentVariable("STUB_RECORD_DIR", records);
            try
            {
                using (var cloud = new CloudStandIn())
                {
                    CloudStandIn.WriteOrgInfo(dir);
                    cloud.SeedKnownDevice();
                    File.WriteAllText(Path.Combine(cloud.Policies, CloudStandIn.OrgId + ".json"), "{\"syncInterval\":60,\"ercRecoveryOptions\":1}");
                    cloud.Start();
                    var log = new Logging("test", dir, true, false, false);
                    // Points Flags at the test folder, so that recovery_options.flag is read from
                    // there.
                    Flags.FlagFolder = dir;
                    // Each run builds a new sync, as a new process would. The first run applies
                    // the policy's option 1, and the second run applies the flag's 0.
                    for (int run = 1; run <= 2; run++)
                    {
                        // Refresh rereads the flags before the sync is built, which is how run 2
                        // sees the flag written at the end of run 1.
                        Flags.GetFlags(log).Refresh(log);
                        AssetSync sync = MakeSync(dir, log, new RecordingRestarter(), new ERCService.ServiceRecoveryModifier("ERCService"), new AutoResetEvent(false));
                        sync.Start();
                        // The wait requires exactly run lines, so each run must add exactly one
                        // sc.exe call.
                        Assert.True(SpinWait.SpinUntil(() => File.Exists(scLog) && File.ReadAllLines(scLog).Length == run, 30000), cloud.Log);
                        sync.Stop();
                        // the flag's 0 overrides the policy's 1 for the next process
                        File.WriteAllText(Path.Combine(dir, "recovery_options.flag"), "0\n");
                    }
                    log.MyDispose();
                    // Option 1 gives a reset of 86400 and three restarts at 60000; option 0 gives
                    // a reset of 0 and no actions.
                    Assert.Equal(new[] { "failure ERCService reset= 86400 actions= restart/60000/restart/60000/restart/60000", "failure ERCService reset= 0 actions= " },
                        File.ReadAllLines(scLog));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_RECORD_DIR", oldRecords);
            }
        }

        [Fact]
        public void CrashWritesADumpAndTheCleanUpKeepsTheNewest()
        {
            // madeFolder records whether the test created the shared dump folder, so it can remove
            // it only in that case.
            string dumps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC", "Dumps");
            bool madeFolder = !Directory.Exists(dumps);
            Directory.CreateDirectory(dumps);
            string[] before = Directory.GetFiles(dumps);
            // Five old dumps are named one day apart, so sorting by name also sorts them by age.
            for (int day = 1; day <= 5; day++)
            {
                File.WriteAllText(Path.Combine(dumps, "PririRenERC_2026010" + day + "_120000.mdmp"), "old");
            }

            CrashHandler.CreateMiniDump("PririRen\\ERC");
            // That leaves six dumps, counting the new one. The cleanup keeps five, and the oldest
            // by name is the one removed.
            CrashHandler.cleanupDumpDirectory(5, 30);

            string[] left = Directory.GetFiles(dumps).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(5, left.Length);
            Assert.DoesNotContain("PririRenERC_20260101_120000.mdmp", left);
            // Sorted by name, the new dump comes last, and its content is a real dump rather than
            // the "old" text.
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(dumps, left.Last())));
            // Only files that were not there before the test are deleted, so dumps that already
            // existed are left alone.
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
