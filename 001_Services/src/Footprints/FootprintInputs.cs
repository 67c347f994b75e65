/* What the footprint pass looks through: its rules, the folders rule paths are relative to, and the startup entries. */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Persistence;

namespace Services.Footprints
{
    public class FootprintInputs
    {
        public List<FootprintRule> Rules { get; set; } = new List<FootprintRule>();
        public List<string> Roots { get; set; } = new List<string>();
        public Func<List<PersistenceItem>> Persistence { get; set; } = () => new List<PersistenceItem>();

        /// <summary>The built-in rules, looked for below the program folders and the machine's and user's data folders.</summary>
        public static FootprintInputs Defaults()
        {
            var roots = new[]
            {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData
            }.Select(Environment.GetFolderPath).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new FootprintInputs { Rules = FootprintRules.All, Roots = roots };
        }
    }
}
