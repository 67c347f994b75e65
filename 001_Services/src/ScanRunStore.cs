/*
 * Keeps the latest scan-and-clean runs in a JSON file in the product's data folder, newest
 * first, so "What was removed" can show an earlier run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services
{
    public class ScanRunStore
    {
        public const int Keep = 20;

        private readonly string _file;

        public ScanRunStore()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "scanruns.json"))
        {
        }

        public ScanRunStore(string file)
        {
            _file = file;
        }

        /// <summary>The kept runs, newest first; none when nothing was kept yet.</summary>
        public List<ScanRun> Load()
        {
            if (!File.Exists(_file)) return new List<ScanRun>();
            return JsonConvert.DeserializeObject<List<ScanRun>>(File.ReadAllText(_file)) ?? new List<ScanRun>();
        }

        /// <summary>Adds the run in front; the oldest runs past Keep are dropped.</summary>
        public void Add(ScanRun run)
        {
            var runs = Load();
            runs.RemoveAll(r => r.Id == run.Id);
            runs.Insert(0, run);
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(runs.Take(Keep).ToList(), Formatting.Indented));
            if (File.Exists(_file)) File.Delete(_file);
            File.Move(tmp, _file);
        }
    }
}
