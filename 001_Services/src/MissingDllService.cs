/*
 * Finds programs that fail to start because a DLL they need is missing, two ways: the "system
 * error" popups Windows logged in the System event log in the last days, and the import tables
 * of the candidate programs (each imported DLL looked up where Windows looks: the program's
 * folder, the system folder of its bitness, the Windows folder, PATH). Each missing DLL gets the
 * fix that puts it back: its runtime reinstalled, Windows' files repaired, or the program
 * reinstalled (which this app cannot do).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Services.Localization;
using Services.MissingDlls;

namespace Services
{
    public static class MissingDllService
    {
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

        private static readonly Regex Popup = new Regex(@"(?<exe>[^\\/:*?""<>|\s]+\.exe)\s*-\s*.*?(?<dll>[^\\/:*?""<>|\s]+\.dll)", RegexOptions.IgnoreCase);

        /// <summary>The programs registered under App Paths (this user's and the machine's) whose file exists.</summary>
        public static List<string> DefaultCandidates()
        {
            var list = new List<string>();
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var key = hive.OpenSubKey(AppPathsKey, false))
                    {
                        if (key == null) continue;
                        foreach (var name in key.GetSubKeyNames())
                            using (var app = key.OpenSubKey(name, false))
                            {
                                var path = (app?.GetValue("") as string)?.Trim().Trim('"');
                                if (!string.IsNullOrEmpty(path)) path = Environment.ExpandEnvironmentVariables(path);
                                if (!string.IsNullOrEmpty(path) && File.Exists(path) && !list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
                            }
                    }
                }
                catch (Exception) { }
            }
            return list;
        }

        /// <summary>The missing DLLs: those logged in the last days, then those the candidates import and do not find.</summary>
        public static List<MissingDll> Scan(List<string> candidates, int days)
        {
            var found = new List<MissingDll>();
            try { found.AddRange(Logged(days, candidates)); } catch (Exception) { }
            foreach (var exe in candidates ?? new List<string>())
            {
                try
                {
                    foreach (var dll in MissingImports(exe))
                    {
                        if (found.Any(f => string.Equals(f.Dll, dll, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(f.Program, Path.GetFileNameWithoutExtension(exe), StringComparison.OrdinalIgnoreCase))) continue;
                        found.Add(Make(dll, exe, "imports"));
                    }
                }
                catch (Exception) { }
            }
            return found;
        }

        private static MissingDll Make(string dll, string exe, string source)
        {
            var program = Path.GetFileNameWithoutExtension(exe);
            var kind = FixOf(dll);
            return new MissingDll
            {
                Dll = dll,
                Program = program,
                ProgramPath = Path.IsPathRooted(exe) ? exe : null,
                Fix = kind,
                Fixable = kind == DllFixKind.Runtime,
                FixLabel = FixLabel(kind, dll, program),
                Source = source,
                Count = 1,
            };
        }

        /// <summary>Which runtime a DLL belongs to: "vc" (Visual C++), "directx", or null for none.</summary>
        public static string RuntimeOf(string dll)
        {
            var d = (dll ?? "").ToLowerInvariant();
            if (Regex.IsMatch(d, @"^(msvcp|msvcr|vcruntime|vcomp|mfc|concrt|vccorlib)\d") || d.StartsWith("api-ms-win-crt-") || d == "ucrtbase.dll") return "vc";
            if (Regex.IsMatch(d, @"^(d3dx9_|d3dx10_|d3dx11_|d3dcompiler_|xinput1_|x3daudio1_|xapofx1_|xaudio2_)\d")) return "directx";
            return null;
        }

        public static DllFixKind FixOf(string dll)
        {
            if (RuntimeOf(dll) != null) return DllFixKind.Runtime;
            // A DLL Windows itself ships is put back by repairing Windows' files.
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (!string.IsNullOrEmpty(system) && File.Exists(Path.Combine(system, "dllcache", dll ?? ""))) return DllFixKind.ReadOnlyRepair;
            var d = (dll ?? "").ToLowerInvariant();
            if (d.StartsWith("api-ms-win-") || d == "mscoree.dll" || d == "kernel32.dll" || d == "user32.dll" || d == "ntdll.dll") return DllFixKind.ReadOnlyRepair;
            return DllFixKind.ReinstallProgram;
        }

        private static string FixLabel(DllFixKind kind, string dll, string program)
        {
            switch (kind)
            {
                case DllFixKind.Runtime:
                    return Loc.T(RuntimeOf(dll) == "directx" ? "Scan.Dlls.Fix.DirectX" : "Scan.Dlls.Fix.VcRuntime");
                case DllFixKind.ReadOnlyRepair:
                    return Loc.T("Scan.Dlls.Fix.RepairWindows");
                default:
                    return Loc.F("Scan.Dlls.Fix.Reinstall", program);
            }
        }

        /// <summary>The program and DLL a "system error" popup names; false when it names no missing DLL.</summary>
        public static bool ParsePopup(string message, out string exe, out string dll)
        {
            exe = dll = null;
            if (string.IsNullOrEmpty(message) || message.IndexOf("was not found", StringComparison.OrdinalIgnoreCase) < 0) return false;
            var m = Popup.Match(message);
            if (!m.Success) return false;
            exe = m.Groups["exe"].Value;
            dll = m.Groups["dll"].Value;
            return true;
        }

        // "Application Popup" events (id 26) of the System log: "<program>.exe - System Error : ... <dll> was not found ...".
        private static List<MissingDll> Logged(int days, List<string> candidates)
        {
            var found = new List<MissingDll>();
            var since = DateTime.Now.AddDays(-days);
            using (var log = new EventLog("System"))
            {
                foreach (EventLogEntry e in log.Entries)
                {
                    if (e.TimeGenerated < since || e.Source != "Application Popup" || (e.InstanceId & 0xFFFF) != 26) continue;
                    if (!ParsePopup(e.Message, out var exe, out var dll)) continue;
                    var path = candidates?.FirstOrDefault(c => string.Equals(Path.GetFileName(c), exe, StringComparison.OrdinalIgnoreCase)) ?? exe;
                    var same = found.FirstOrDefault(f => string.Equals(f.Dll, dll, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(f.Program, Path.GetFileNameWithoutExtension(exe), StringComparison.OrdinalIgnoreCase));
                    if (same != null)
                    {
                        same.Count++;
                        if (!same.LastSeen.HasValue || e.TimeGenerated > same.LastSeen) same.LastSeen = e.TimeGenerated;
                        continue;
                    }
                    var m = Make(dll, path, "logged");
                    m.LastSeen = e.TimeGenerated;
                    found.Add(m);
                }
            }
            return found;
        }

        /// <summary>The DLLs the program imports that are in none of the places Windows looks.</summary>
        public static List<string> MissingImports(string exe)
        {
            bool is64;
            var imports = Imports(exe, out is64);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var dirs = new List<string> { Path.GetDirectoryName(exe) };
            if (!string.IsNullOrEmpty(windows))
            {
                dirs.Add(Path.Combine(windows, !is64 && Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32"));
                dirs.Add(windows);
            }
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(p => p.Length > 0));
            return imports
                // API sets are names the loader maps, not files.
                .Where(d => !d.StartsWith("api-ms-", StringComparison.OrdinalIgnoreCase) && !d.StartsWith("ext-ms-", StringComparison.OrdinalIgnoreCase))
                .Where(d => !dirs.Any(dir => { try { return File.Exists(Path.Combine(dir, d)); } catch (Exception) { return false; } }))
                .ToList();
        }

        /// <summary>The DLL names of the PE file's import table; is64 tells a 64-bit image.</summary>
        public static List<string> Imports(string file, out bool is64)
        {
            var names = new List<string>();
            is64 = false;
            using (var fs = File.OpenRead(file))
            using (var r = new BinaryReader(fs))
            {
                if (fs.Length < 0x40 || r.ReadUInt16() != 0x5A4D) return names;
                fs.Position = 0x3C;
                int pe = r.ReadInt32();
                fs.Position = pe;
                if (r.ReadUInt32() != 0x4550) return names;
                fs.Position = pe + 6;
                int sections = r.ReadUInt16();
                fs.Position = pe + 20;
                int optSize = r.ReadUInt16();
                int opt = pe + 24;
                fs.Position = opt;
                int magic = r.ReadUInt16();
                is64 = magic == 0x20B;
                fs.Position = opt + (is64 ? 112 : 96) + 8;
                uint importRva = r.ReadUInt32();
                if (importRva == 0) return names;
                var table = new List<uint[]>();
                fs.Position = opt + optSize;
                for (int i = 0; i < sections; i++)
                {
                    r.ReadBytes(8);
                    uint vsize = r.ReadUInt32(), va = r.ReadUInt32(), rawSize = r.ReadUInt32(), raw = r.ReadUInt32();
                    r.ReadBytes(16);
                    table.Add(new[] { va, Math.Max(vsize, rawSize), raw });
                }
                Func<uint, long> offset = rva =>
                {
                    var s = table.FirstOrDefault(t => rva >= t[0] && rva < t[0] + t[1]);
                    return s == null ? -1 : rva - s[0] + s[2];
                };
                long desc = offset(importRva);
                while (desc >= 0 && desc + 20 <= fs.Length)
                {
                    fs.Position = desc + 12;
                    uint nameRva = r.ReadUInt32();
                    if (nameRva == 0) break;
                    long at = offset(nameRva);
                    if (at >= 0)
                    {
                        fs.Position = at;
                        var sb = new StringBuilder();
                        int c;
                        while ((c = fs.ReadByte()) > 0 && sb.Length < 260) sb.Append((char)c);
                        if (sb.Length > 0) names.Add(sb.ToString());
                    }
                    desc += 20;
                }
            }
            return names;
        }
    }
}
