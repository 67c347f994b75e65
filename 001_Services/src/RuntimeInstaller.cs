/*
 * Puts back missing DLLs that belong to a runtime (Visual C++, DirectX) by installing that runtime
 * from Microsoft's download, quietly, once per runtime and bitness however many DLLs need it.
 * Needs administrator rights; a DLL of no known runtime is left for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Services.Localization;
using Services.MissingDlls;

namespace Services
{
    public class RuntimeInstaller
    {
        public class Result
        {
            public MissingDll Item { get; set; }
            public bool Fixed { get; set; }
            public string Message { get; set; }
            public bool NeedsRestart { get; set; }
        }

        /// <summary>Where each runtime's installer is downloaded from ("vc-x64", "vc-x86", "directx"), with its quiet switches.</summary>
        public static readonly Dictionary<string, string[]> Installers = new Dictionary<string, string[]>
        {
            { "vc-x64", new[] { "https://aka.ms/vs/17/release/vc_redist.x64.exe", "/install /quiet /norestart" } },
            { "vc-x86", new[] { "https://aka.ms/vs/17/release/vc_redist.x86.exe", "/install /quiet /norestart" } },
            { "directx", new[] { "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe", "/Q" } },
        };

        /// <summary>One result per DLL, in the order given.</summary>
        public List<Result> Fix(IEnumerable<MissingDll> dlls)
        {
            var list = dlls.ToList();
            var results = list.Select(d => new Result { Item = d }).ToList();
            foreach (var group in results.GroupBy(r => PackageOf(r.Item)))
            {
                if (group.Key == null)
                {
                    foreach (var r in group) r.Message = Loc.F("Scan.Dlls.Fix.NotHere", r.Item.Dll);
                    continue;
                }
                string error;
                bool restart;
                bool ok = Install(group.Key, out error, out restart);
                foreach (var r in group)
                {
                    r.Fixed = ok;
                    r.NeedsRestart = restart;
                    r.Message = ok ? null : error;
                }
            }
            return results;
        }

        /// <summary>The installer a DLL needs: "vc-x64", "vc-x86" (by the program's bitness), "directx"; null for none.</summary>
        public static string PackageOf(MissingDll d)
        {
            var runtime = MissingDllService.RuntimeOf(d?.Dll);
            if (runtime == "directx") return "directx";
            if (runtime != "vc") return null;
            bool is64 = Environment.Is64BitOperatingSystem;
            try { if (!string.IsNullOrEmpty(d.ProgramPath) && File.Exists(d.ProgramPath)) MissingDllService.Imports(d.ProgramPath, out is64); }
            catch (Exception) { }
            return is64 ? "vc-x64" : "vc-x86";
        }

        private static bool Install(string package, out string error, out bool restart)
        {
            error = null;
            restart = false;
            var file = Path.Combine(Path.GetTempPath(), "DraleRel-" + package + ".exe");
            try
            {
                using (var web = new WebClient()) web.DownloadFile(Installers[package][0], file);
                using (var p = Process.Start(new ProcessStartInfo(file, Installers[package][1]) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (!p.WaitForExit(15 * 60 * 1000))
                    {
                        error = Loc.T("Scan.Dlls.Fix.TimedOut");
                        return false;
                    }
                    // 3010: done, restart needed; 1638: a newer version is already there.
                    restart = p.ExitCode == 3010;
                    if (p.ExitCode == 0 || p.ExitCode == 3010 || p.ExitCode == 1638) return true;
                    error = Loc.F("Scan.Dlls.Fix.InstallerFailed", p.ExitCode);
                    return false;
                }
            }
            catch (Exception e)
            {
                error = Loc.F("Scan.Dlls.Fix.DownloadFailed", e.Message);
                return false;
            }
            finally
            {
                try { File.Delete(file); } catch (Exception) { }
            }
        }
    }
}
