using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            Flags.FlagFolder = dir;
            Flags flags = Flags.GetFlags(null);
            flags.Refresh(null);
            Assert.True(flags.SkipUpgradesIsSet);
            Assert.False(flags.ForceIpBlockOffIsSet);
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
            thread.ScheduleTask(() => { delayedAfter = DateTime.UtcNow - started; order.Add("delayed"); done.Set(); }, "delayed", 300.0);
            thread.ScheduleTask(() => order.Add("first"), "first");
            thread.ScheduleTask(() => order.Add("second"), "second");
            Assert.True(done.WaitOne(5000));
            thread.Stop();
            Assert.Equal(new[] { "first", "second", "delayed" }, order);
            Assert.True(delayedAfter >= TimeSpan.FromMilliseconds(250));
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

            string[] records = File.ReadAllText(Path.Combine(dir, "probe.log")).Split(new[] { '\v' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, records.Length);
            Assert.StartsWith("up | win | ", records[0]);
            Assert.EndsWith(" | started", records[0]);
            Assert.Matches(@"^te \| \d+ \| 2 \| ", records[1]);
        }
    }
}
