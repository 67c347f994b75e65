using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Services.BackgroundApps;
using Services.Modes;
using Xunit;

namespace DraleRel.Tests
{
    public class AutoSleepTests
    {
        public AutoSleepTests() { TestData.Isolate(); }

        [Fact]
        public void AnIdleProgramIsPutToSleepAfterItsIdleChecksAndKeptOnesAreNot()
        {
            var idle = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var kept = Process.Start(new ProcessStartInfo("sleep", "61") { UseShellExecute = false });
            try
            {
                new ModesService().AddKeep("/opt/kept/kept.exe");
                var apps = new List<BackgroundApp>
                {
                    new BackgroundApp { Name = "Idle", ExePath = "/opt/idle/idle.exe", Pids = { idle.Id } },
                    new BackgroundApp { Name = "Kept", ExePath = "/opt/kept/kept.exe", Pids = { kept.Id } },
                    new BackgroundApp { Name = "Browser", ExePath = "/opt/b/b.exe", Pids = { kept.Id }, IsBrowser = true },
                };
                var decided = new List<string>();
                var sleep = new AutoSleep(() => apps) { DryRun = true, Decided = (a, kind, why) => decided.Add(kind + " " + a.Name) };
                for (int i = 0; i < AutoSleep.IdleTicks; i++) sleep.Tick();
                Assert.Empty(decided);
                sleep.Tick();
                Assert.Equal(new[] { "sleep Idle" }, decided);
                // A dry run puts nothing to sleep, and off wakes nothing.
                Assert.Empty(sleep.Slept);
                sleep.Run(true, false);
                Assert.Empty(sleep.Slept);
            }
            finally
            {
                foreach (var p in new[] { idle, kept }) { try { p.Kill(); } catch { } p.Dispose(); }
                new ModesService().RemoveKeep("/opt/kept/kept.exe");
            }
        }
    }
}
