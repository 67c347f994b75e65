/*
 * Reads and edits the hosts file (%SystemRoot%\System32\drivers\etc\hosts, or the file given).
 * Toggling comments a line out with a leading "#" or, when it already starts with one, takes the
 * "#" away; blank lines are left alone. Writing needs administrator rights on Windows: a write that
 * fails is logged and the file's lines are returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Services.Interfaces;
using Services.Interfaces.AdvancedTools;

namespace Services.AdvancedTools
{
    public class HostsFileToolsService : IHostsFileToolsService
    {
        private readonly ILog _logger;
        private readonly string _path;

        public HostsFileToolsService(ILog logger)
            : this(logger, Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts"))
        {
        }

        public HostsFileToolsService(ILog logger, string path)
        {
            _logger = logger;
            _path = path;
        }

        public string GetHostsFileLocation()
        {
            return _path;
        }

        public bool HostsFileExists()
        {
            return File.Exists(_path);
        }

        public IEnumerable<string> GetLines()
        {
            try
            {
                return File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            }
            catch (Exception e)
            {
                _logger?.Error("Reading the hosts file", e);
                return new List<string>();
            }
        }

        public IEnumerable<string> ToggleLines(int firstIndex, int count)
        {
            return Change(lines =>
            {
                for (int i = firstIndex; i < Math.Min(lines.Count, firstIndex + count); i++)
                {
                    var line = lines[i];
                    if (line.Trim().Length == 0) continue;
                    lines[i] = line.TrimStart().StartsWith("#") ? line.Substring(line.IndexOf('#') + 1).TrimStart() : "# " + line;
                }
            });
        }

        public IEnumerable<string> DeleteLines(int firstIndex, int count)
        {
            return Change(lines =>
            {
                if (firstIndex < 0 || firstIndex >= lines.Count) return;
                lines.RemoveRange(firstIndex, Math.Min(count, lines.Count - firstIndex));
            });
        }

        public void OpenHostsFileInNotePad()
        {
            try
            {
                Process.Start("notepad.exe", "\"" + _path + "\"");
            }
            catch (Exception e)
            {
                _logger?.Error("Opening the hosts file", e);
            }
        }

        private IEnumerable<string> Change(Action<List<string>> edit)
        {
            var lines = GetLines().ToList();
            edit(lines);
            try
            {
                File.WriteAllLines(_path, lines);
            }
            catch (Exception e)
            {
                _logger?.Error("Writing the hosts file", e);
            }
            return GetLines();
        }
    }
}
