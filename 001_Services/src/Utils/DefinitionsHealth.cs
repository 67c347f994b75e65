/*
 * When the spyware definitions were last known to be current, and when a definitions update last
 * failed. The definitions update writes it; the status and update screens read it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.Utils
{
    public static class DefinitionsHealth
    {
        public class Record
        {
            public DateTime? LastCurrentUtc { get; set; }
            public DateTime? LastFailureUtc { get; set; }
        }

        static readonly object Gate = new object();

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "definitions-health.json"); }
        }

        /// <summary>The stored record; an empty one when none was written or it cannot be read.</summary>
        public static Record Load()
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(FilePath)) return JsonConvert.DeserializeObject<Record>(File.ReadAllText(FilePath)) ?? new Record();
                }
                catch (Exception) { }
                return new Record();
            }
        }

        public static void RecordCurrent(DateTime utc)
        {
            Change(r => r.LastCurrentUtc = utc);
        }

        public static void RecordFailure(DateTime utc)
        {
            Change(r => r.LastFailureUtc = utc);
        }

        static void Change(Action<Record> change)
        {
            lock (Gate)
            {
                var record = Load();
                change(record);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(record));
            }
        }
    }
}
