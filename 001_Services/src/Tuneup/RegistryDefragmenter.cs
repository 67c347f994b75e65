/*
 * The registry defragmenter: the machine hives (SOFTWARE, SYSTEM, DEFAULT, SAM, SECURITY under
 * System32\config) and the user's NTUSER.DAT and UsrClass.dat. Analysis counts the pieces each hive
 * file lies in on disk; a run that also defragments then compacts each hive found in more than one
 * piece through the RegistryCompactor (the compacted hives are swapped in at the next start). A hive
 * that cannot be read or compacted is logged and skipped. Stop ends the run before the next hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Interfaces;
using Services.Interfaces.Tuneup;

namespace Services.Tuneup
{
    public class RegistryDefragmenter : IRegistryDefragmenter
    {
        /// <summary>A hive: its file, the key it is loaded at (hive and sub path) and a short name.</summary>
        public class Hive
        {
            public string File { get; set; }
            public RegistryHive Root { get; set; }
            public string SubKey { get; set; }
            public string Name { get; set; }
        }

        private readonly ILog _logger;
        private readonly Func<List<Hive>> _hives;
        private readonly RegistryCompactor _compactor;
        private readonly Func<string, int> _fragmentsOf;
        private volatile bool _stop;

        public RegistryDefragmenter(ILog logger) : this(logger, SystemHives, RegistryCompactor.Real(), RegistryCompactor.FragmentsOf)
        {
        }

        public RegistryDefragmenter(ILog logger, Func<List<Hive>> hives, RegistryCompactor compactor, Func<string, int> fragmentsOf)
        {
            _logger = logger;
            _hives = hives;
            _compactor = compactor;
            _fragmentsOf = fragmentsOf;
        }

        public event EventHandler<RegistryDefragProgressEventArgs> RegistryDefragProgressUpdated;

        public void RegistryDefrag(DefragmentationMode mode)
        {
            _stop = false;
            var hives = _hives();
            var fragmented = new List<Hive>();
            for (int i = 0; i < hives.Count && !_stop; i++)
            {
                int fragments = 0;
                try
                {
                    fragments = _fragmentsOf(hives[i].File);
                }
                catch (Exception e)
                {
                    _logger?.Warning("[Registry defrag] cannot analyse " + hives[i].File, e);
                }
                if (fragments > 1) fragmented.Add(hives[i]);
                Raise(ProgressType.FileAnalyzed, hives[i].File, fragments, 0);
                Raise(ProgressType.AnalyzationProgress, hives[i].File, 0, 100.0 * (i + 1) / hives.Count);
            }
            if (mode != DefragmentationMode.AnalyzeAndDefrag) return;
            for (int i = 0; i < fragmented.Count && !_stop; i++)
            {
                var hive = fragmented[i];
                Raise(ProgressType.FileDefragmenting, hive.File, 0, 100.0 * i / fragmented.Count);
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive.Root, RegistryView.Default))
                    using (var key = string.IsNullOrEmpty(hive.SubKey) ? null : root.OpenSubKey(hive.SubKey, true))
                        _compactor.Compact(key ?? root, hive.Name);
                    Raise(ProgressType.FileDefragmented, hive.File, 0, 100.0 * (i + 1) / fragmented.Count);
                }
                catch (Exception e)
                {
                    _logger?.Warning("[Registry defrag] cannot compact " + hive.File, e);
                }
                Raise(ProgressType.DefragProgress, hive.File, 0, 100.0 * (i + 1) / fragmented.Count);
            }
            Raise(ProgressType.DefragProgress, null, 0, 100);
        }

        public void StopRegistryDefrag()
        {
            _stop = true;
        }

        private void Raise(ProgressType type, string file, int fragments, double progress)
        {
            RegistryDefragProgressUpdated?.Invoke(this, new RegistryDefragProgressEventArgs(type, file, fragments, progress));
        }

        private static List<Hive> SystemHives()
        {
            var config = Path.Combine(Environment.SystemDirectory, "config");
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var hives = new[] { "SOFTWARE", "SYSTEM", "DEFAULT", "SAM", "SECURITY" }
                .Select(n => new Hive { File = Path.Combine(config, n), Root = n == "DEFAULT" ? RegistryHive.Users : RegistryHive.LocalMachine, SubKey = n == "DEFAULT" ? ".DEFAULT" : n, Name = n })
                .ToList();
            hives.Add(new Hive { File = Path.Combine(profile, "NTUSER.DAT"), Root = RegistryHive.CurrentUser, Name = "NTUSER" });
            hives.Add(new Hive
            {
                File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "UsrClass.dat"),
                Root = RegistryHive.CurrentUser, SubKey = @"Software\Classes", Name = "UsrClass"
            });
            return hives;
        }
    }
}
