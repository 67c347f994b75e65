/* One extension installed in one browser profile, as read from that profile's own files. */
using System;
using System.Collections.Generic;
using Services.TrustRating;

namespace Services.BrowserExtensions
{
    public class BrowserExtension
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Display name of the browser (BrowserDef.Name).</summary>
        public string Browser { get; set; }
        public string Profile { get; set; }
        /// <summary>Folder of the profile that holds the extension.</summary>
        public string ProfilePath { get; set; }
        /// <summary>The extension's own folder or package file.</summary>
        public string Path { get; set; }
        public string Version { get; set; }
        public bool Enabled { get; set; }
        public bool ForcedByPolicy { get; set; }
        public DateTime? Installed { get; set; }
        public List<string> Permissions { get; set; } = new List<string>();
        public bool HasSpecialPermissions { get; set; }
        /// <summary>Who the extension names as its author; null when it names none.</summary>
        public string Owner { get; set; }
        /// <summary>Where the extension takes its updates from; null for the store's default.</summary>
        public string UpdateUrl { get; set; }
        public TrustResult Trust { get; set; }
    }
}
