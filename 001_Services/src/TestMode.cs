/* Test mode: a run started with --testmode makes no account pulls from the servers. */
using System;
using System.Linq;

namespace Services
{
    public static class TestMode
    {
        public const string Switch = "--testmode";

        public static bool Enabled
        {
            get { return Environment.GetCommandLineArgs().Any(a => String.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)); }
        }
    }
}
