/*
 * "Update programs automatically": the switch (kept under the product's registry key, off until
 * turned on), the programs it would update from a check (those with a newer version, not ignored
 * and not updating themselves), and the unattended run after a clean: a restore point first, then
 * each pick that is not open is updated; open ones are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.SoftwareUpdater;
using Services.Models;

namespace Services.SoftwareUpdater
{
    public static class AutoUpdatePrograms
    {
        const string ValueName = "AutoUpdatePrograms";

        /// <summary>What an unattended run did, with one line per program.</summary>
        public class Outcome
        {
            public int Updated { get; set; }
            public int SkippedOpen { get; set; }
            public int Failed { get; set; }
            public bool RestartNeeded { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        public static bool IsOn
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                        return key?.GetValue(ValueName) is int on && on == 1;
                }
                catch (Exception) { return false; }
            }
            set { Set(value); }
        }

        public static void Set(bool on)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                key.SetValue(ValueName, on ? 1 : 0, RegistryValueKind.DWord);
        }

        public static List<SoftwareUpdate> Picks(SoftwareUpdateScanResult result)
        {
            if (result == null || result.State != SoftwareScanState.Updated || result.Updates == null) return new List<SoftwareUpdate>();
            return result.Updates.Where(u => !u.IsIgnored && u.SelfUpdate == null && !string.IsNullOrEmpty(u.Id)).ToList();
        }

        public static async Task<Outcome> RunUnattended(SoftwareUpdateScanResult result, ISoftwareUpdaterService updater, Func<SoftwareUpdate, bool> isOpen, ILog log, Action createRestorePoint)
        {
            var outcome = new Outcome();
            var picks = Picks(result);
            if (picks.Count == 0) return outcome;
            try
            {
                createRestorePoint?.Invoke();
            }
            catch (Exception e)
            {
                log?.Warning("[AutoUpdatePrograms] restore point", e);
                outcome.Lines.Add("no restore point: " + e.Message);
            }
            foreach (var u in picks)
            {
                if (isOpen != null && isOpen(u))
                {
                    outcome.SkippedOpen++;
                    outcome.Lines.Add(u.Name + ": open, skipped");
                    continue;
                }
                var res = await updater.UpdateAppAsync(u);
                if (res.Succeeded)
                {
                    outcome.Updated++;
                    if (res.Status == Interfaces.SoftwareUpdater.SoftwareUpdateStatus.RestartRequired) outcome.RestartNeeded = true;
                    outcome.Lines.Add(u.Name + ": updated to " + u.AvailableVersion);
                }
                else
                {
                    outcome.Failed++;
                    outcome.Lines.Add(u.Name + ": " + res.Status + " (" + res.ExitCode + ") " + res.Message);
                }
            }
            return outcome;
        }
    }
}
