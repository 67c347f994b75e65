/* One browser extension that changed between two checks: what it was, what it is, and what about it is new. */
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.Utils
{
    public class ExtensionChange
    {
        /// <summary>What ExtensionChangeWatch records of one installed extension.</summary>
        public class State
        {
            /// <summary>browser|profile|id</summary>
            public string Key { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public List<string> Permissions { get; set; } = new List<string>();
            public string Owner { get; set; }
            public string UpdateUrl { get; set; }
        }

        public State Before { get; set; }
        public State After { get; set; }
        /// <summary>Broad permissions After has that Before did not.</summary>
        public List<string> NewBroadPermissions { get; set; } = new List<string>();
        public bool OwnerChanged { get; set; }
        public bool UpdateUrlChanged { get; set; }

        public bool Any => NewBroadPermissions.Count > 0 || OwnerChanged || UpdateUrlChanged;

        /// <summary>One line naming each change, in the order of the alert's flags.</summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                if (NewBroadPermissions.Count > 0) parts.Add(Loc.F("Alerts.Extension.ChangePermissions", string.Join(", ", NewBroadPermissions)));
                if (OwnerChanged) parts.Add(Loc.F("Alerts.Extension.ChangeOwner", Before.Owner, After.Owner));
                if (UpdateUrlChanged) parts.Add(Loc.F("Alerts.Extension.ChangeUpdateUrl", After.UpdateUrl ?? "-"));
                return string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
            }
        }
    }
}
