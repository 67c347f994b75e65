using System;
using System.IO;
using System.Threading;

namespace DraleRel.Tests
{
    /* Gives each test a temporary folder, and points the per-user data folders (Mono reads them from XDG_*) at one temporary root for the whole run. */
    static class TestData
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "DraleRelTests-" + Guid.NewGuid().ToString("N"));

        static TestData()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
            Directory.CreateDirectory(Root);
        }

        public static void Isolate() { }

        public static string NewFolder()
        {
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /* Keeps what an async void method throws during a step, instead of letting it end the test run. */
    sealed class AsyncVoidErrors : SynchronizationContext
    {
        Exception _thrown;

        public override void Post(SendOrPostCallback d, object state)
        {
            try { d(state); } catch (Exception e) { _thrown = e; }
        }

        public static Exception During(Action step)
        {
            var errors = new AsyncVoidErrors();
            var old = Current;
            SetSynchronizationContext(errors);
            try { step(); } finally { SetSynchronizationContext(old); }
            return errors._thrown;
        }
    }
}
