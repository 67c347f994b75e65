/*
 * The folder walk the file scans share: it publishes the folder being read (for the progress
 * screen), and stops a walk that runs past its time budget, remembering per rule category which
 * folders timed out so the results can say the category was not fully checked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public static class FileWalk
    {
        private static volatile string _current;
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _timedOut =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The folder the walk is reading now, null between walks.</summary>
        public static string CurrentPath => _current;

        /// <summary>The rule category the running walk reports its timeouts under.</summary>
        public static string RuleCategory { get; set; }

        public static void SetCurrent(object path)
        {
            _current = path?.ToString();
        }

        public static void ResetTimeouts()
        {
            _timedOut.Clear();
        }

        public static bool IsTimedOut(string category)
        {
            ConcurrentDictionary<string, byte> dirs;
            return _timedOut.TryGetValue(category ?? "", out dirs) && dirs.Count > 0;
        }

        /// <summary>The folders whose walk timed out under a category.</summary>
        public static List<string> TimedOutFolders(string category)
        {
            ConcurrentDictionary<string, byte> dirs;
            return _timedOut.TryGetValue(category ?? "", out dirs) ? dirs.Keys.ToList() : new List<string>();
        }

        public static void MarkTimedOut(string folder)
        {
            _timedOut.GetOrAdd(RuleCategory ?? "", _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase))
                .TryAdd(folder ?? "", 0);
        }

        /// <summary>
        /// The files under root matching pattern, folder by folder. Unreadable folders are skipped;
        /// when the budget runs out the walk stops and root is marked as timed out.
        /// </summary>
        public static IEnumerable<string> Files(string root, string pattern, bool recursive, TimeSpan budget)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) yield break;
            var watch = Stopwatch.StartNew();
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                if (watch.Elapsed > budget)
                {
                    MarkTimedOut(root);
                    yield break;
                }
                var dir = pending.Pop();
                SetCurrent(dir);
                string[] files, subdirs;
                try
                {
                    files = Directory.GetFiles(dir, string.IsNullOrEmpty(pattern) ? "*" : pattern);
                    subdirs = recursive ? Directory.GetDirectories(dir) : new string[0];
                }
                catch (Exception) { continue; }
                foreach (var f in files) yield return f;
                for (int i = subdirs.Length - 1; i >= 0; i--) pending.Push(subdirs[i]);
            }
        }
    }
}
