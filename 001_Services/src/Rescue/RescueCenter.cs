/*
 * The Rescue Center: the records that cleans and fixes leave behind (one folder each, with entry.json
 * and the kept copies), plus the entries other stores give (Legacy: quarantine, registry backups).
 * Undo puts back what a record kept, last step first, and marks the record undone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Antispyware;
using Services.Definitions;
using Services.Localization;
using Services.Models.RegistryBackup;
using Services.RegistryBackup;

namespace Services.Rescue
{
    public class RescueCenter
    {
        private const string QuarantinePrefix = "quarantine-";

        private readonly string _root;

        public RescueCenter(string root = null)
        {
            _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "Rescue");
        }

        /// <summary>Entries kept by other stores, listed after the center's own.</summary>
        public Func<IEnumerable<RescueEntry>> Legacy { get; set; }

        /// <summary>Why the last Undo was refused as a whole, or null.</summary>
        public string LastRefused { get; private set; }

        /// <summary>What the last Undo did, when it has more to say than "restored".</summary>
        public string LastDoneText { get; private set; }

        /// <summary>The parts of the last Undo that could not be undone by their nature (notes).</summary>
        public List<string> LastSkipped { get; private set; } = new List<string>();

        public RescueTransaction Begin(string area, object title)
        {
            return new RescueTransaction(_root, area, title);
        }

        public List<RescueEntry> List()
        {
            var entries = new List<RescueEntry>();
            if (Directory.Exists(_root))
            {
                foreach (var dir in Directory.GetDirectories(_root))
                {
                    var file = Path.Combine(dir, RescueTransaction.EntryFileName);
                    if (!File.Exists(file)) continue;
                    try { entries.Add(JsonConvert.DeserializeObject<RescueEntry>(File.ReadAllText(file))); }
                    catch (JsonException) { }
                }
            }
            if (Legacy != null) entries.AddRange(Legacy() ?? Enumerable.Empty<RescueEntry>());
            return entries;
        }

        /// <summary>Undoes the entry with this id; gives the steps that failed, each as a line.</summary>
        public List<string> Undo(string id)
        {
            LastRefused = null;
            LastDoneText = null;
            LastSkipped = new List<string>();
            var failed = new List<string>();
            var entry = List().FirstOrDefault(e => e.Id == id);
            if (entry == null || entry.Undone)
            {
                LastRefused = Loc.T("Options.Rescue.NotFound");
                return failed;
            }
            if (id.StartsWith(QuarantinePrefix, StringComparison.Ordinal))
            {
                var path = entry.Steps.FirstOrDefault()?.Path;
                if (QuarantineService.Default.Restore(id.Substring(QuarantinePrefix.Length))) LastDoneText = Loc.F("Options.Rescue.RestoredTo", path);
                else failed.Add(path ?? id);
                return failed;
            }
            for (int i = entry.Steps.Count - 1; i >= 0; i--)
            {
                var step = entry.Steps[i];
                try
                {
                    switch (step.Kind)
                    {
                        case "file":
                            Directory.CreateDirectory(Path.GetDirectoryName(step.Path));
                            File.Copy(step.SavedAs, step.Path, true);
                            break;
                        case "registry":
                            UndoRegistry(step);
                            break;
                        case "regfile":
                            var written = new RegistryBackupService(null, Path.GetDirectoryName(step.Path))
                                .RestoreBackupAsync(new RegistryBackupInfo { FilePath = step.Path }).Result;
                            failed.AddRange(written.Errors.Select(line => step.Path + ": " + line));
                            break;
                        default:
                            LastSkipped.Add(step.Text ?? step.Path);
                            break;
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException || e is ArgumentException)
                {
                    failed.Add(step.Path + (step.Name != null ? "\\" + step.Name : "") + ": " + e.Message);
                }
            }
            if (failed.Count == 0) MarkUndone(entry);
            return failed;
        }

        private static void UndoRegistry(RescueStep step)
        {
            using (var key = RescueRegistry.Open(step.Path, true))
            {
                if (step.ValueKind == null) { key.DeleteValue(step.Name, false); return; }
                var kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), step.ValueKind);
                object value;
                switch (kind)
                {
                    case RegistryValueKind.DWord: value = JsonConvert.DeserializeObject<int>(step.Text); break;
                    case RegistryValueKind.QWord: value = JsonConvert.DeserializeObject<long>(step.Text); break;
                    case RegistryValueKind.MultiString: value = JsonConvert.DeserializeObject<string[]>(step.Text); break;
                    case RegistryValueKind.Binary: value = JsonConvert.DeserializeObject<byte[]>(step.Text); break;
                    default: value = JsonConvert.DeserializeObject<string>(step.Text); break;
                }
                key.SetValue(step.Name, value, kind);
            }
        }

        private void MarkUndone(RescueEntry entry)
        {
            entry.Undone = true;
            var file = Path.Combine(_root, entry.Id, RescueTransaction.EntryFileName);
            if (File.Exists(file)) File.WriteAllText(file, JsonConvert.SerializeObject(entry, Formatting.Indented));
        }
    }
}
