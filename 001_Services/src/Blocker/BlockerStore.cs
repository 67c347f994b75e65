/*
 * The blocker's files under the data folder, shared by the service and the app: settings, the
 * allowed and blocked program lists, the activity list, and one file per open request, answer and
 * result, by request id. The app writes answers and waits for results; the service writes the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Admin;

namespace Services.Blocker
{
    public class BlockerStore
    {
        /// <summary>Set by the app at start: allowing a program then needs approval first.</summary>
        public static bool AllowNeedsAdmin { get; set; }

        public const int MaxActivity = 500;

        public BlockerStore(string root = null)
        {
            Root = root ?? Path.Combine(ProtectionHost.DataRoot, "Blocker");
        }

        public string Root { get; }

        string SettingsFile => Path.Combine(Root, "settings.json");
        string AllowedFile => Path.Combine(Root, "allowed.json");
        string BlockedFile => Path.Combine(Root, "blocked.json");
        string ActivityFile => Path.Combine(Root, "activity.json");
        internal string HeartbeatFile => Path.Combine(Root, "running");
        string FileOf(string kind, object id) => Path.Combine(Root, kind, id + ".json");

        public BlockerSettings LoadSettings() => ProtectionHost.ReadJson<BlockerSettings>(SettingsFile) ?? new BlockerSettings();

        public void SaveSettings(BlockerSettings settings) => ProtectionHost.WriteJson(SettingsFile, settings);

        public List<string> LoadAllowed() => ProtectionHost.ReadJson<List<string>>(AllowedFile) ?? new List<string>();

        public List<string> LoadBlocked() => ProtectionHost.ReadJson<List<string>>(BlockedFile) ?? new List<string>();

        /// <summary>Puts the program on one list and takes it off the other.</summary>
        public void Remember(string path, bool allow)
        {
            var allowed = LoadAllowed();
            var blocked = LoadBlocked();
            allowed.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            blocked.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            (allow ? allowed : blocked).Add(path);
            ProtectionHost.WriteJson(AllowedFile, allowed);
            ProtectionHost.WriteJson(BlockedFile, blocked);
        }

        /// <summary>Newest first.</summary>
        public List<BlockerActivity> LoadActivity() => ProtectionHost.ReadJson<List<BlockerActivity>>(ActivityFile) ?? new List<BlockerActivity>();

        public void AddActivity(string path, string reason, string result)
        {
            var list = LoadActivity();
            list.Insert(0, new BlockerActivity { WhenUtc = DateTime.UtcNow, Program = Path.GetFileName(path), Path = path, Reason = reason, Result = result });
            ProtectionHost.WriteJson(ActivityFile, list.Take(MaxActivity).ToList());
        }

        public void WriteRequest(BlockerAlertRequest request) => ProtectionHost.WriteJson(FileOf("requests", request.Id), request);

        /// <summary>Null when there is no open request with that id.</summary>
        public BlockerAlertRequest ReadRequest(string id) => ProtectionHost.ReadJson<BlockerAlertRequest>(FileOf("requests", id));

        public void WriteAnswer(BlockerAlertAnswer answer)
        {
            if (answer.Allow && AllowNeedsAdmin && !ProtectionChanges.Approve("allowing a program the Spyware Blocker stopped"))
                throw new ProtectionChanges.NotApprovedException("allowing a program the Spyware Blocker stopped");
            ProtectionHost.WriteJson(FileOf("answers", answer.Id), answer);
        }

        public BlockerAlertAnswer ReadAnswer(string id) => ProtectionHost.ReadJson<BlockerAlertAnswer>(FileOf("answers", id));

        public void WriteResult(BlockerAlertResult result) => ProtectionHost.WriteJson(FileOf("results", result.Id), result);

        /// <summary>Closes a request: its request and answer files go.</summary>
        public void Close(string id)
        {
            foreach (var kind in new[] { "requests", "answers" })
                try { File.Delete(FileOf(kind, id)); } catch (Exception) { }
        }

        /// <summary>Polls for the service's result; null when none came in time.</summary>
        public BlockerAlertResult WaitForResult(object id, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            string file = FileOf("results", id);
            while (true)
            {
                var res = ProtectionHost.ReadJson<BlockerAlertResult>(file);
                if (res != null)
                {
                    try { File.Delete(file); } catch (Exception) { }
                    return res;
                }
                if (DateTime.UtcNow >= until) return null;
                Thread.Sleep(200);
            }
        }
    }
}
