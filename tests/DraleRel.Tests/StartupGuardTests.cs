using System;
using System.Collections.Generic;
using System.IO;
using Services.Startup;
using Xunit;

namespace DraleRel.Tests
{
    /* The startup guard's record of how far each start got, and the rules a second launch and the window placement follow. */
    public class StartupGuardTests
    {
        [Fact]
        public void StartWithoutWindowIsReportedOnTheNextStartAndCleanExitIsNot()
        {
            var log = new List<string>();
            StartupGuard.Log = log.Add;
            try
            {
                File.Delete(StartupGuard.StateFile);

                StartupGuard.Begin("1.0");
                StartupGuard.Stage("main");
                StartupGuard.MarkCleanExit();
                StartupGuard.Begin("1.0");
                Assert.Equal(0, StartupGuard.PreviousCrashedStarts);
                Assert.DoesNotContain(log, l => l.Contains("did not finish"));

                StartupGuard.Stage("bootstrapper");
                StartupGuard.Begin("1.0");
                Assert.Equal(1, StartupGuard.PreviousCrashedStarts);
                Assert.Equal(new[] { "bootstrapper" }, StartupGuard.CrashStages);
                Assert.Contains(log, l => l.Contains("did not finish") && l.Contains("bootstrapper"));

                StartupGuard.MarkWindowShown();
                StartupGuard.Begin("1.0");
                Assert.Equal(0, StartupGuard.PreviousCrashedStarts);
                Assert.Empty(StartupGuard.CrashStages);
            }
            finally
            {
                StartupGuard.MarkCleanExit();
                StartupGuard.Log = null;
            }
        }

        [Fact]
        public void OtherCopyIsClassifiedByWindowResponseAndAge()
        {
            Assert.Equal(StartupRules.OtherInstance.Alive, StartupRules.ClassifyOtherInstance(true, false, true, true, TimeSpan.FromMinutes(5)));
            Assert.Equal(StartupRules.OtherInstance.Stuck, StartupRules.ClassifyOtherInstance(true, false, true, false, TimeSpan.Zero));
            Assert.Equal(StartupRules.OtherInstance.Starting, StartupRules.ClassifyOtherInstance(true, false, false, true, TimeSpan.FromSeconds(5)));
            Assert.Equal(StartupRules.OtherInstance.Stuck, StartupRules.ClassifyOtherInstance(true, false, false, true, StartupRules.StuckStartAfter));
        }

        [Fact]
        public void WindowOffEveryScreenIsMovedAndShrunkOntoTheFirst()
        {
            var screens = new List<StartupRules.Box> { new StartupRules.Box(0, 0, 1280, 693), new StartupRules.Box(1280, 0, 1920, 1040) };
            var fix = StartupRules.ClampToWorkArea(new StartupRules.Box(5000, 3000, 1400, 800), screens);
            Assert.Equal("0,0 1280x693", fix.ToString());

            var fits = new StartupRules.Box(1400, 100, 800, 600);
            Assert.Equal(fits.ToString(), StartupRules.ClampToWorkArea(fits, screens).ToString());
        }

        [Fact]
        public void MissingFileGetsTheFriendlyMessageOtherFailuresDoNot()
        {
            Assert.Contains("Services.dll", StartupRules.MissingFileMessage(new TypeInitializationException("App", new FileNotFoundException("Could not load Services.dll"))));
            Assert.Null(StartupRules.MissingFileMessage(new InvalidOperationException("x")));
        }
    }
}
