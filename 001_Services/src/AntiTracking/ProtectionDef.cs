/* One anti-tracking protection: its name and description, whether it is a Windows or a browser protection, and the settings that make it. */
using System.Collections.Generic;

namespace Services.AntiTracking
{
    public class ProtectionDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsWindows { get; set; }
        public List<TrackingSetting> Settings { get; set; } = new List<TrackingSetting>();
    }

    /// <summary>A protection as it stands on this PC.</summary>
    public class ProtectionState
    {
        public ProtectionDef Def { get; set; }
        /// <summary>Windows protections always apply; a browser protection applies when one of its browsers is installed.</summary>
        public bool Applies { get; set; }
        public bool On { get; set; }
        /// <summary>What it applies to: "Windows", or the installed browsers' names.</summary>
        public string Where { get; set; }
    }

    /// <summary>The settings lock: whether it is on, the protections it keeps on, and when another program turned one off.</summary>
    public class AntiTrackLock
    {
        public bool Locked { get; set; }
        public List<string> Wanted { get; set; } = new List<string>();
        public List<System.DateTime> ChangedBackUtc { get; set; } = new List<System.DateTime>();
    }
}
