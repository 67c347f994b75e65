/*
 * Checks the program's data files at startup: the JSON files shipped beside the program and kept in
 * the per-user data folder must read as JSON, the SQLite databases must pass SQLite's quick check,
 * and the data folders must take a write. The repairing pass (safe mode) also checks the databases
 * and sets damaged per-user files aside, so the program makes them anew.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Services.Definitions;

namespace Services.Startup
{
    public class DataFileCheck
    {
        public class Finding
        {
            public string Path { get; set; }
            public string Problem { get; set; }
            /// <summary>True when the file was set aside to be made anew.</summary>
            public bool Rebuilt { get; set; }

            public override string ToString()
            {
                return System.IO.Path.GetFileName(Path) + ": " + Problem + (Rebuilt ? " (set aside, will be rebuilt)" : "");
            }
        }

        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER); }
        }

        /// <summary>
        /// Checks the JSON files in the program folder and the per-user data folder; with repair
        /// also the databases, and damaged per-user files are set aside.
        /// </summary>
        public static List<Finding> RunDefault(string folder, bool repair = true)
        {
            var found = new List<Finding>();
            found.AddRange(Files(folder, "*.json").Select(CheckJson).Where(f => f != null));
            var own = Files(DataFolder, "*.json").Select(CheckJson).Where(f => f != null).ToList();
            if (repair)
                own.AddRange(CheckDatabases(DataFolder));
            if (repair)
                foreach (var f in own) SetAside(f);
            found.AddRange(own);
            if (repair)
                found.AddRange(CheckDatabases(folder));
            return found;
        }

        /// <summary>The databases in the program folder and the per-user data folder.</summary>
        public static List<Finding> CheckInstalledDatabases(string folder)
        {
            var found = CheckDatabases(folder);
            found.AddRange(CheckDatabases(DataFolder));
            return found;
        }

        /// <summary>Whether a file can be made in the folder (which is created when missing); why says what failed.</summary>
        public static bool CanWrite(string dir, out string why)
        {
            why = null;
            try
            {
                Directory.CreateDirectory(dir);
                var probe = Path.Combine(dir, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                why = e.Message;
                return false;
            }
        }

        private static IEnumerable<string> Files(string folder, string mask)
        {
            try { return Directory.Exists(folder) ? Directory.GetFiles(folder, mask) : new string[0]; }
            catch (Exception) { return new string[0]; }
        }

        private static Finding CheckJson(string path)
        {
            try
            {
                var text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text))
                    return new Finding { Path = path, Problem = "empty" };
                JToken.Parse(text);
                return null;
            }
            catch (IOException e) { return new Finding { Path = path, Problem = "can't be read (" + e.Message + ")" }; }
            catch (UnauthorizedAccessException e) { return new Finding { Path = path, Problem = "can't be read (" + e.Message + ")" }; }
            catch (Exception e) { return new Finding { Path = path, Problem = "damaged (" + e.Message + ")" }; }
        }

        private static List<Finding> CheckDatabases(string folder)
        {
            var found = new List<Finding>();
            foreach (var path in Files(folder, "*.db"))
            {
                try
                {
                    using (var conn = new SQLiteConnection("Data Source=" + path + ";Read Only=True;FailIfMissing=True"))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("PRAGMA quick_check", conn))
                        {
                            var result = Convert.ToString(cmd.ExecuteScalar());
                            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                                found.Add(new Finding { Path = path, Problem = "damaged database (" + result + ")" });
                        }
                    }
                }
                catch (Exception e)
                {
                    found.Add(new Finding { Path = path, Problem = "damaged database (" + e.Message + ")" });
                }
            }
            return found;
        }

        private static void SetAside(Finding f)
        {
            try
            {
                var aside = f.Path + ".damaged";
                if (File.Exists(aside)) File.Delete(aside);
                File.Move(f.Path, aside);
                f.Rebuilt = true;
            }
            catch (Exception) { }
        }
    }
}
