/*
 * Keeps the main program to one copy per user: the first start takes a named mutex built from the
 * application's token and the user name, a later start finds it taken. Requests of a later start go
 * to the running copy over the IPC pipe (App.HandleICP), not through this class.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string Delimiter = ":";

        private static Mutex singleInstanceMutex;
        private static bool owned;

        public static IList<string> CommandLineArgs { get; private set; }

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            CommandLineArgs = GetCommandLineArgs();
            string applicationIdentifier = uniqueName + Delimiter + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            owned = firstInstance;
            return firstInstance;
        }

        /// <summary>
        /// Waits up to the given time for the copy holding the token to let it go (it is closing or
        /// died); true when this start now holds it.
        /// </summary>
        public static bool TryAcquireAfterOwnerExit(int timeoutMs)
        {
            if (singleInstanceMutex == null) return false;
            try
            {
                owned = singleInstanceMutex.WaitOne(timeoutMs);
            }
            catch (AbandonedMutexException)
            {
                // The owner ended without releasing: the wait still hands the mutex to this thread.
                owned = true;
            }
            return owned;
        }

        public static void Cleanup()
        {
            if (singleInstanceMutex == null) return;
            try
            {
                if (owned) singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            singleInstanceMutex.Close();
            singleInstanceMutex = null;
            owned = false;
        }

        private static IList<string> GetCommandLineArgs()
        {
            try
            {
                return NativeMethods.CommandLineToArgvW(Environment.CommandLine);
            }
            catch (Exception)
            {
                return Environment.GetCommandLineArgs();
            }
        }
    }
}
