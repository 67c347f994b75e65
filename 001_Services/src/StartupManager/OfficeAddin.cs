/* One Office add-in as the startup screen shows it: its app, where it is registered, its file and how it loads. */
using Services.TrustRating;

namespace Services.StartupManager
{
    public class OfficeAddin
    {
        public string App { get; set; }
        public string ProgId { get; set; }
        public string Name { get; set; }
        /// <summary>"COM add-in" or "VSTO add-in".</summary>
        public string Kind { get; set; }
        public string File { get; set; }
        public TrustResult Trust { get; set; }
        /// <summary>"HKCU" or "HKLM", and the key under it that holds LoadBehavior.</summary>
        public string Root { get; set; }
        public string KeyPath { get; set; }
        public bool AllUsers => Root == "HKLM";
        public int LoadBehavior { get; set; }
        public bool Enabled => (LoadBehavior & 1) == 1 || LoadBehavior == 16;
        public bool DisabledByOffice { get; set; }
        public bool ManagedByPolicy { get; set; }
        /// <summary>The last load time Office recorded, in milliseconds.</summary>
        public int? LoadMs { get; set; }
    }
}
