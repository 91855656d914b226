/*
 * Tests shared infrastructure: level filtering in the log writer, flag files, the TLS protocol
 * mask, the blocking queue, ordering, delays and duplicate names in the work thread, and telemetry
 * record format. Each test uses its own folder. Flags.FlagFolder is static, so the flag tests set
 * it and call Refresh before reading any flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Core;
using Xunit;

namespace ERC.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void LoggingWritesEnabledLevelsToItsFile()
        {
            string dir = TestDirs.Make();
            var log = new Logging("test", dir, true, false, false);
            // At INFO, warnings and info lines reach test.log and debug lines do not. The file is
            // read only after MyDispose.
            log.SetLogging(LogType.INFO);
            log.LogWarn("warn line {0}", 1);
            log.LogInfo("info line");
            log.LogDebug("debug line");
            log.MyDispose();

            string text = File.ReadAllText(Path.Combine(dir, "test.log"));
            Assert.Contains("warn line 1", text);
            Assert.Contains("info line", text);
            Assert.DoesNotContain("debug line", text);
        }

        [Fact]
        public void FlagsReadsFlagFilesFromFlagFolder()
        {
            string dir = TestDirs.Make();
            File.WriteAllText(Path.Combine(dir, "skip_upgrades.flag"), "");
            // FlagFolder must be set before GetFlags and Refresh, or the flags come from whatever
            // folder another test left.
            Flags.FlagFolder = dir;
            Flags flags = Flags.GetFlags(null);
            flags.Refresh(null);
            Assert.True(flags.SkipUpgradesIsSet);
            Assert.False(flags.ForceIpBlockOffIsSet);
        }

        /// <summary>
        /// A refresh without a logger reads the files that log what they set, a forced vetted
        /// method leaves a forced probe type alone, and a removed file's flag is off again.
        /// </summary>
        [Fact]
        public void FlagsRefreshWithoutLoggerReadsEveryFileAndForgetsRemovedOnes()
        {
            string dir = TestDirs.Make();
            // The file's content becomes TLSMaximumLevel, as the first assertion checks.
            File.WriteAllText(Path.Combine(dir, "tls_maximum_level_override.flag"), "768");
            File.WriteAllText(Path.Combine(dir, "force_probe_type.flag"), "A");
            File.WriteAllText(Path.Combine(dir, "force_vetted_probe_method.flag"), "full");
            File.WriteAllText(Path.Combine(dir, "disable_identity.flag"), "");
            File.WriteAllText(Path.Combine(dir, "custom_ip_filter_lists.flag"), "");
            Flags.FlagFolder = dir;
            Flags flags = Flags.GetFlags(null);
            try
            {
                flags.Refresh(null);
                Assert.Equal(768, flags.TLSMaximumLevel);
                Assert.Equal(Flags.probeTypesForForcedProbeFlag.A, flags.ForceProbeType);
                Assert.True(flags.DisableIdentityIsSet);
                Assert.True(flags.UseCustomIpFilterLists);
            }
            finally
            {
                // The files are deleted and Refresh runs again inside finally, so later tests
                // never see these flags even when an assertion fails. The checks after it confirm
                // that a removed file turns its flag off.
                foreach (string file in Directory.GetFiles(dir))
                {
                    File.Delete(file);
                }
                flags.Refresh(null);
            }
            Assert.False(flags.DisableIdentityIsSet);
            Assert.False(flags.UseCustomIpFilterLists);
        }

        [Fact]
        public void TlsMaskLeavesOutSsl3AndTls10()
        {
            Flags.FlagFolder = TestDirs.Make();
            // Refreshing over an empty folder keeps any override file from changing the detected
            // mask.
            Flags.GetFlags(null).Refresh(null);
            Transport.DetectMask();
            Assert.True(Transport.GETTlsMaskDetectedDetails(out SecurityProtocolType mask, out string names));
            // AND-ing with Ssl3 | Tls must give zero, so neither protocol bit is in the mask.
            Assert.Equal((SecurityProtocolType)0, mask & (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls));
            Assert.Contains("TLS 1.2", names);
        }

        /// <summary>
        /// Two consumers wait; two items queued together wake both.
        /// </summary>
        [Fact]
        public void EachQueuedItemWakesAWaitingConsumer()
        {
            var queue = new BlockingQueue<int>(null);
            // Both consumers block in BlockingDequeue. The 500 ms sleep lets them reach the wait
            // before anything is queued.
            Thread[] consumers = Enumerable.Range(0, 2).Select(i => new Thread(() => queue.BlockingDequeue()) { IsBackground = true }).ToArray();
            Array.ForEach(consumers, c => c.Start());
            Thread.Sleep(500);
            // Both items are queued under one held lock, so both are in before either consumer can
            // wake. The test passes only if each consumer returns within 5 s.
            queue.EnterLock();
            queue.BlockingEnqueue(1);
            queue.BlockingEnqueue(2);
            queue.ExitLock();
            Assert.True(consumers.All(c => c.Join(5000)));
        }

        [Fact]
        public void WorkThreadRunsTasksInOrderAndDelayedTaskAfterItsDelay()
        {
            var thread = new WorkThread(null, "test");
            thread.Start();
            var order = new List<string>();
            var done = new ManualResetEvent(false);
            var started = DateTime.UtcNow;
            TimeSpan delayedAfter = TimeSpan.Zero;
            // Scheduled first with a 300 ms delay, it still runs after the two undelayed tasks.
            // The check accepts 250 ms, 50 ms under the delay.
            thread.ScheduleTask(() => { delayedAfter = DateTime.UtcNow - started; order.Add("delayed"); done.Set(); }, "delayed", 300.0);
            thread.ScheduleTask(() => order.Add("first"), "first");
            thread.ScheduleTask(() => order.Add("second"), "second");
            Assert.True(done.WaitOne(5000));
            thread.Stop();
            Assert.Equal(new[] { "first", "second", "delayed" }, order);
            Assert.True(delayedAfter >= TimeSpan.FromMilliseconds(250));
        }

        /// <summary>
        /// A task scheduled only if none of its name is queued: asked before the first batch, it
        /// runs; a delayed one whose name waits in the queue is dropped; the check leaves the
        /// thread free for the next task, and a finished task no longer counts as queued. A
        /// background task that throws does not end the process.
        /// </summary>
        [Fact]
        public void OnlyIfNoneQueuedDropsAQueuedNameAndLeavesTheThreadFree()
        {
            var thread = new WorkThread(null, "test");
            thread.Start();
            int runs = 0;
            bool? finishedSeenQueued = null;
            var gateOpen = new ManualResetEvent(false);
            var gateReached = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            // The gate task holds the thread until gateOpen is set, so the next three tasks pile
            // up in the queue.
            thread.ScheduleTask(() => { gateReached.Set(); gateOpen.WaitOne(5000); }, "test gate", false, true);
            Assert.True(gateReached.WaitOne(5000));
            thread.ScheduleTask(() => Interlocked.Increment(ref runs), "test dup");
            // Same name as the queued task, with a delay, scheduled only if none is queued, so it
            // is dropped and runs ends at 1.
            thread.ScheduleTask(() => Interlocked.Increment(ref runs), "test dup", 100.0, true);
            // Runs after the first test dup has finished, so IsTaskInQueue returns false for a
            // task that no longer waits.
            thread.ScheduleTask(() => finishedSeenQueued = thread.IsTaskInQueue("test dup"), "test check");
            Thread.Sleep(1000);
            gateOpen.Set();
            // The throwing background task must not end the process or stop the work thread; the
            // test after still has to run.
            thread.ScheduleBackgroundTask(() => { throw new InvalidOperationException("background task failed"); }, "test throws");
            Thread.Sleep(500);
            thread.ScheduleTask(() => done.Set(), "test after");
            Assert.True(done.WaitOne(30000));
            thread.Stop();
            Assert.Equal(1, runs);
            Assert.False(finishedSeenQueued);
        }

        [Fact]
        public void TelemetryLoggingWritesFormattedRecord()
        {
            string dir = TestDirs.Make();
            var telemetry = new TelemetryLogging(dir, '\v', null, 1024 * 1024, 10 * 1024 * 1024);
            telemetry.Reconfigure(new TelemetryConfig(true, false));
            telemetry.StartLogging();
            telemetry.Log(new ServiceUpTelemetry().ToString("started"));
            telemetry.Log(new TelemetryEnabledTelemetry(DnsRunState.Protected).ToString());
            telemetry.StopLogging();

            // Records are split on the vertical-tab separator given to the constructor, and empty
            // pieces are dropped.
            string[] records = File.ReadAllText(Path.Combine(dir, "probe.log")).Split(new[] { '\v' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, records.Length);
            Assert.StartsWith("up | win | ", records[0]);
            Assert.EndsWith(" | started", records[0]);
            // Each record starts with a type tag followed by pipe-separated fields. The service-up
            // record ends with the text passed to ToString.
            Assert.Matches(@"^te \| \d+ \| 2 \| ", records[1]);
        }
    }
}
