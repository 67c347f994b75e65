/*
 * One preinstalled program the Bloatware Remover lists: a store app that came with Windows, or a
 * desktop program or trial the PC maker put on, with what the lists show about it.
 */
using System;
using Services.Model.Uninstaller;

namespace Services.Bloatware
{
    public class BloatApp
    {
        public string Name { get; set; }
        /// <summary>"Windows" or "PC maker".</summary>
        public string Source { get; set; }
        /// <summary>"trials", "windows" or "maker".</summary>
        public string Group { get; set; }
        public string Detail { get; set; }
        public DateTime? LastUsed { get; set; }
        public long SizeBytes { get; set; }
        public bool StartsWithWindows { get; set; }
        public bool IsStore { get; set; }
        public string Folder { get; set; }
        /// <summary>The installed program or store package it was found as.</summary>
        public InstalledAppModel App { get; set; }
    }
}
