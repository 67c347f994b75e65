/*
 * Finds the installed program a file belongs to, for the right-click uninstall: the program whose
 * folder holds the file (the deepest such folder wins), or whose icon or uninstaller is that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Interfaces;
using Services.Model.Uninstaller;

namespace Services.Uninstaller
{
    public static class UninstallTarget
    {
        public static InstalledAppModel Find(string path, List<InstalledAppModel> apps, ILog log)
        {
            if (string.IsNullOrWhiteSpace(path) || apps == null) return null;
            var file = Full(path.Trim().Trim('"'));
            if (file == null) return null;
            InstalledAppModel best = null;
            int bestLength = -1;
            foreach (var app in apps)
            {
                if (app == null || string.IsNullOrEmpty(app.Name)) continue;
                if (Same(app.IconPath, file) || Same(app.RealUninstallPath, file)) return app;
                foreach (var folder in new[] { app.InstallLocation, app.Path })
                {
                    var f = Full(folder);
                    if (f == null || f.Length <= bestLength) continue;
                    if (string.Equals(f, file, StringComparison.OrdinalIgnoreCase)
                        || (file.StartsWith(f, StringComparison.OrdinalIgnoreCase) && file.Length > f.Length && (file[f.Length] == '\\' || file[f.Length] == '/')))
                    {
                        best = app;
                        bestLength = f.Length;
                    }
                }
            }
            log?.Debug("[Uninstaller] " + path + " belongs to " + (best?.Name ?? "no installed program"));
            return best;
        }

        private static bool Same(string a, string b)
        {
            var fa = Full(a);
            return fa != null && string.Equals(fa, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\', '/'); }
            catch (Exception) { return null; }
        }
    }
}
