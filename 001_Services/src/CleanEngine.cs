/*
 * The extra clean: Scan finds, for each item switched on, the folders and files its paths name
 * and what they hold; Clean removes the chosen targets, leaving alone those whose program is
 * running, counting files in use, and keeping a copy of undoable files in the rescue record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Cleaning;
using Services.Rescue;

namespace Services
{
    public static class CleanEngine
    {
        public static List<CleanTarget> Scan(IEnumerable<CleanItemDef> items, Func<CleanItemDef, bool> isOn, CleanEnv env)
        {
            var found = new List<CleanTarget>();
            foreach (var item in items)
            {
                if (env.Stopped) break;
                if (!isOn(item)) continue;
                foreach (var pattern in item.Paths)
                {
                    var expanded = env.Expand(pattern);
                    if (expanded == null) continue;
                    foreach (var place in Resolve(expanded))
                    {
                        if (env.Stopped) break;
                        var target = Measure(item, place, env);
                        if (target != null && target.Count > 0) found.Add(target);
                    }
                }
            }
            return found;
        }

        public static CleanReport Clean(List<CleanTarget> targets, CleanEnv env, RescueTransaction tx, Func<CleanItemDef, string> noUndoText)
        {
            var report = new CleanReport();
            foreach (var t in targets.Where(x => x.Checked))
            {
                var r = new CleanReport.TargetResult { Target = t };
                report.Targets.Add(r);
                if (t.Item.Processes.Any(env.IsRunning))
                {
                    r.SkippedRunning = true;
                    var owner = t.Owner ?? t.Item.Id;
                    if (!report.SkippedRunning.Contains(owner)) report.SkippedRunning.Add(owner);
                    continue;
                }
                if (tx != null && !t.Item.Undo) tx.Note(t.Where, noUndoText?.Invoke(t.Item));
                foreach (var file in t.Files)
                {
                    if (env.Stopped) break;
                    RemoveFile(file, t.Item.Undo ? tx : null, r, report);
                }
                if (t.Kind == TargetKind.Folder) RemoveEmptyFolders(t.Where);
            }
            return report;
        }

        // Expands each "*" segment of the path to the folders that exist under it.
        private static IEnumerable<string> Resolve(string path)
        {
            var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.None);
            var places = new List<string> { parts[0].Length == 0 ? Path.DirectorySeparatorChar.ToString() : parts[0] + (parts[0].EndsWith(":") ? "\\" : "") };
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                var next = new List<string>();
                foreach (var p in places)
                {
                    if (parts[i].Contains("*"))
                    {
                        try { next.AddRange(Directory.GetDirectories(p, parts[i])); } catch (Exception) { }
                    }
                    else next.Add(Path.Combine(p, parts[i]));
                }
                places = next;
            }
            return places.Where(p => Directory.Exists(p) || File.Exists(p));
        }

        private static CleanTarget Measure(CleanItemDef item, string place, CleanEnv env)
        {
            var target = new CleanTarget { Item = item, Where = place, Checked = true };
            var oldest = DateTime.UtcNow.AddHours(-item.MinAgeHours);
            if (File.Exists(place))
            {
                target.Kind = TargetKind.SingleFile;
                Add(target, new FileInfo(place), oldest);
                return target;
            }
            target.Kind = TargetKind.Folder;
            var folders = new Stack<string>();
            folders.Push(place);
            while (folders.Count > 0 && !env.Stopped)
            {
                var dir = folders.Pop();
                try
                {
                    foreach (var f in new DirectoryInfo(dir).GetFiles(item.Mask)) Add(target, f, oldest);
                    // Links into other places are not followed.
                    foreach (var d in new DirectoryInfo(dir).GetDirectories())
                        if ((d.Attributes & FileAttributes.ReparsePoint) == 0) folders.Push(d.FullName);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return target;
        }

        private static void Add(CleanTarget target, FileInfo f, DateTime oldest)
        {
            if (target.Item.MinAgeHours > 0 && f.LastWriteTimeUtc > oldest) return;
            target.Files.Add(f.FullName);
            target.Count++;
            target.Bytes += f.Length;
        }

        private static void RemoveFile(string file, RescueTransaction keep, CleanReport.TargetResult r, CleanReport report)
        {
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists) return;
                long size = info.Length;
                if ((info.Attributes & FileAttributes.ReadOnly) != 0) info.Attributes &= ~FileAttributes.ReadOnly;
                // A file that cannot be kept aside is not removed, so the clean stays undoable.
                keep?.KeepFile(file);
                info.Delete();
                r.Removed++;
                r.Bytes += size;
            }
            catch (UnauthorizedAccessException e)
            {
                if (r.Error == null) r.Error = e.Message;
                report.Failed.Add(file + ": " + e.Message);
            }
            catch (IOException)
            {
                r.InUse++;
            }
        }

        private static void RemoveEmptyFolders(string root)
        {
            try
            {
                foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
                {
                    try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
