/*
 * One Rescue Center record: what a clean or fix changed, with the steps that undo it (a file kept
 * aside before removal, or a note for a change that cannot be undone).
 */
using System;
using System.Collections.Generic;

namespace Services.Rescue
{
    public class RescueEntry
    {
        public string Id { get; set; }
        public string Area { get; set; }
        public DateTime WhenUtc { get; set; }
        public string DisplayTitle { get; set; }
        public string DisplayHow { get; set; }
        public bool Undone { get; set; }
        public List<RescueStep> Steps { get; set; } = new List<RescueStep>();
    }

    public class RescueStep
    {
        /// <summary>"file" for a kept copy, "registry" for a kept registry value, "quarantine" for a quarantined file, "note" for a change that cannot be undone.</summary>
        public string Kind { get; set; }
        public string Path { get; set; }
        public string SavedAs { get; set; }
        public string Text { get; set; }
        /// <summary>For a registry step: the value's name and its kind; no kind when the value did not exist.</summary>
        public string Name { get; set; }
        public string ValueKind { get; set; }
    }
}
