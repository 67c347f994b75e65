/*
 * The gate in front of every change that lowers protection (allowing a stopped program, adding to
 * the Ignore List, turning automatic scans or updates off). An elevated app passes; otherwise the
 * app, when it may ask, starts a copy of itself elevated with --approve, and the Windows consent
 * prompt is the approval: the copy's exit code 0 means yes. RunHelper is that copy's side.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace Services.Admin
{
    public class ProtectionChanges
    {
        public const string HelperSwitch = "--approve";

        public class NotApprovedException : Exception
        {
            public NotApprovedException(string reason) : base("Not approved: " + reason) { }
        }

        /// <summary>Only a normal app run may show the consent prompt.</summary>
        public static bool AppMayAsk { get; set; }

        public static Action<string> Log { get; set; }

        /// <summary>Tells the user a change was not approved.</summary>
        public static Action NotApprovedNotice { get; set; }

        public static bool Approve(string reason)
        {
            bool ok;
            if (Utils.UacUtils.IsProcessElevated) ok = true;
            else if (!AppMayAsk) ok = false;
            else ok = AskElevated(reason);
            try { Log?.Invoke("[Protection] " + reason + ": " + (ok ? "approved" : "not approved")); } catch (Exception) { }
            return ok;
        }

        static bool AskElevated(string reason)
        {
            try
            {
                var psi = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, HelperSwitch + " \"" + reason.Replace("\"", "'") + "\"")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            // A declined consent prompt ends the start with ERROR_CANCELLED.
            catch (Win32Exception) { return false; }
        }

        /// <summary>True when args are a helper run; code is then what the process exits with.</summary>
        public static bool RunHelper(string[] args, out int code)
        {
            code = 0;
            int i = Array.IndexOf(args ?? new string[0], HelperSwitch);
            if (i < 0) return false;
            code = Utils.UacUtils.IsProcessElevated ? 0 : 1;
            try { Log?.Invoke("[Protection] helper " + (i + 1 < args.Length ? args[i + 1] : "") + ": " + code); } catch (Exception) { }
            return true;
        }
    }
}
