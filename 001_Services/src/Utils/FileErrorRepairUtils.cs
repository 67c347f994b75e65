/*
 * Removes one junk or leftover finding from disk: the files it names (a file, a folder, or a
 * folder with a file pattern) are deleted or shredded as the ShredType says, the emptied folders
 * go too, files still in use are listed on the item, and each removal is written to the clean
 * history.
 */
using Services.FileShred;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Services.Utils
{
    public class FileErrorRepairUtils
    {
        private readonly ILog _logger;
        private readonly IFileShredService _shredder;
        private readonly ICleanHistroyRepository _history;

        /// <summary>Without a shredder service each file is shredded in place by FileShredService.ShredFile.</summary>
        public FileErrorRepairUtils(ILog logger, IFileShredService shredder, ICleanHistroyRepository history)
        {
            _logger = logger;
            _shredder = shredder;
            _history = history;
        }

        /// <summary>
        /// Removes what the item names. With keepRootFolder the item's folder itself stays (only
        /// its content goes). Files that could not be removed end up in item.LockedFiles.
        /// </summary>
        public void genericDeleteFile(FileErrorItem item, bool keepRootFolder, ShredType shredType)
        {
            if (item == null) return;
            string root;
            var files = FilesOf(item, out root);
            foreach (var file in files)
            {
                if (_shredder != null) _shredder.ShredAsync(new[] { file }, 1, shredType, CancellationToken.None).Wait();
                else FileShredService.ShredFile(file, shredType, CancellationToken.None);
                if (File.Exists(file))
                {
                    item.LockedFiles.Add(new FileInfo(file));
                    item.LockedOnClean = true;
                }
            }
            if (root != null && Directory.Exists(root)) RemoveEmptyFolders(root, !keepRootFolder);

            if (item.LockedFiles.Count > 0)
                _logger?.Warn("[Clean] " + item.LockedFiles.Count + " file(s) in use: " + (root ?? item.FileName));
            var removed = (root != null && !Directory.Exists(root)) ? new List<string> { root } : files.Where(f => !File.Exists(f)).ToList();
            if (removed.Count == 0 || _history == null) return;
            try
            {
                _history.InsertCleanItems(removed.Select(p => new ScanCleanHistoryItem
                {
                    Type = ScanCleanHistoryItemType.File,
                    Name = p,
                    Category = item.Category ?? item.Issue,
                    RootCategory = item.RootCategory
                }).ToList());
            }
            catch (Exception e) { _logger?.Error("[Clean] history not written", e); }
        }

        /// <summary>
        /// The files of an item: its listed paths; a whole folder; the files of a folder matching a
        /// pattern (below it too with IncludeSubFolders); or one file. root is the folder the item
        /// takes away with it, null for single files and patterns.
        /// </summary>
        public static List<string> FilesOf(FileErrorItem item, out string root)
        {
            root = null;
            if (item.Paths.Count > 0)
                return item.Paths.Where(File.Exists).ToList();
            string name = item.FileName ?? "";
            string folder = item.FolderName ?? "";
            if (name.Length > 0 && Path.IsPathRooted(name) && (File.Exists(name) || Directory.Exists(name)))
            {
                if (File.Exists(name)) return new List<string> { name };
                folder = name;
                name = "";
            }
            if (folder.Length == 0) return new List<string>();
            if (name.Length == 0 || name == "*" || name == "*.*")
            {
                if (!Directory.Exists(folder)) return new List<string>();
                root = folder;
                return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
            }
            if (name.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                if (!Directory.Exists(folder)) return new List<string>();
                return Directory.EnumerateFiles(folder, name, item.IncludeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
            }
            var path = Path.Combine(folder, name);
            if (Directory.Exists(path))
            {
                root = path;
                return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList();
            }
            return File.Exists(path) ? new List<string> { path } : new List<string>();
        }

        /// <summary>Deletes the empty folders below dir, deepest first, and dir itself when asked and empty.</summary>
        private void RemoveEmptyFolders(string dir, bool includeSelf)
        {
            foreach (var sub in Directory.GetDirectories(dir))
                RemoveEmptyFolders(sub, true);
            if (!includeSelf || Directory.EnumerateFileSystemEntries(dir).Any()) return;
            try { Directory.Delete(dir); }
            catch (IOException e) { _logger?.Warn("[Clean] folder not removed: " + dir + " (" + e.Message + ")"); }
            catch (UnauthorizedAccessException e) { _logger?.Warn("[Clean] folder not removed: " + dir + " (" + e.Message + ")"); }
        }
    }
}
