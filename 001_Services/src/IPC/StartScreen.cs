/* Reads the new-UI screen a start asks for: "--screen <key>" (or "--screen=<key>") on the command line. */
using System;

namespace Services.IPC
{
    public static class StartScreen
    {
        const string Switch = "--screen";

        /// <summary>The screen key, or null when the arguments ask for none.</summary>
        public static string ForArgs(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i] ?? "";
                string value = null;
                if (a.Equals(Switch, StringComparison.OrdinalIgnoreCase))
                    value = i + 1 < args.Length ? args[i + 1] : null;
                else if (a.StartsWith(Switch + "=", StringComparison.OrdinalIgnoreCase))
                    value = a.Substring(Switch.Length + 1);
                else
                    continue;
                value = value?.Trim().Trim('"');
                // A following switch is not a screen name.
                if (string.IsNullOrEmpty(value) || value.StartsWith("-") || value.StartsWith("/")) return null;
                return value.ToLowerInvariant();
            }
            return null;
        }
    }
}
