/*
 * Fixes the security holes the security check finds (by their ids) by writing the recommended
 * registry value: the machine part under HKLM, the user part under HKCU. Each value is kept in the
 * Rescue Center before it is written. Scope limits a fix to one part, as when the Windows service
 * did the machine part for an app without administrator rights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Localization;
using Services.Rescue;
using Services.SecurityChecks;

namespace Services
{
    public class SecurityFixService
    {
        public enum FixScope { All, UserOnly, MachineOnly }

        public class Report
        {
            public bool Fixed { get; set; }
            public string Message { get; set; }
            public bool NeedsRestart { get; set; }
        }

        private readonly RegistryKey _machine;
        private readonly RegistryKey _user;

        public SecurityFixService() : this(Registry.LocalMachine, Registry.CurrentUser) { }

        /// <summary>Writes the machine part under machine and the user part under user.</summary>
        public SecurityFixService(RegistryKey machine, RegistryKey user)
        {
            _machine = machine;
            _user = user;
        }

        public RescueCenter Rescue { get; set; }

        public FixScope Scope { get; set; } = FixScope.All;

        public static bool HasMachinePart(string id) => Find(id)?.Machine == true;

        public static bool HasUserPart(string id) => Find(id)?.User == true;

        private static SecurityHole Find(string id) => SecurityHole.All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>Writes the recommended value in the parts Scope allows; null when the item has no fix here.</summary>
        public Report Fix(SecurityCheckItem item)
        {
            var s = Find(item.Id ?? item.Name);
            if (s == null) return null;
            var roots = new List<RegistryKey>();
            if (s.Machine && Scope != FixScope.UserOnly) roots.Add(_machine);
            if (s.User && Scope != FixScope.MachineOnly) roots.Add(_user);
            if (roots.Count == 0) return new Report { Fixed = true };

            RescueTransaction t = null;
            try { t = Rescue?.Begin("security", Loc.F("Scan.Clean.Security.RescueTitle", item.Name)); } catch (Exception) { }
            try
            {
                foreach (var root in roots)
                {
                    try { t?.KeepRegistryValue(root.Name + "\\" + s.Path, s.Value); } catch (Exception) { }
                    using (var key = root.CreateSubKey(s.Path))
                        key.SetValue(s.Value, s.Recommended, RegistryValueKind.DWord);
                }
                t?.Commit();
                return new Report { Fixed = true, NeedsRestart = s.Restart };
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is IOException)
            {
                // What was written before the refusal stays recorded so it can be undone.
                try { if (t != null && t.Entry.Steps.Count > 1) t.Commit(); else t?.Discard(); } catch (Exception) { }
                return new Report { Fixed = false, Message = Loc.T("Scan.Clean.Security.NeedsAdmin") };
            }
        }
    }
}
