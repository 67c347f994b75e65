/*
 * Names what a program read of the saved secrets, for the Secrets Guard alert and its screen:
 * "Chrome passwords, Edge cookies, id_rsa +2". Each kind of file gets its name once, in the order
 * read; a decoy is named by its file. At most max names are listed, the rest counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.SecretsGuard
{
    public static class SecretTargets
    {
        /// <summary>The names of what was read. decoys: the placed decoys, whose paths count as decoys besides the
        /// reads marked so; null leaves it to the marks.</summary>
        public static string ReadList(List<SecretsAlert.SecretRead> read, IEnumerable<SecretDecoys.Decoy> decoys, int max)
        {
            var decoyPaths = new HashSet<string>((decoys ?? Enumerable.Empty<SecretDecoys.Decoy>()).Select(d => d.Path).Where(p => p != null), StringComparer.OrdinalIgnoreCase);
            var names = (read ?? new List<SecretsAlert.SecretRead>())
                .Where(r => r != null)
                .Select(r => r.Decoy || (r.Path != null && decoyPaths.Contains(r.Path)) ? FileName(r.Path) : Name(r))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (max < 1 || names.Count <= max) return string.Join(", ", names);
            return string.Join(", ", names.Take(max)) + " +" + (names.Count - max);
        }

        static string Name(SecretsAlert.SecretRead r)
        {
            string owner = Owner(r.Path);
            switch ((r.Kind ?? "").ToLowerInvariant())
            {
                case "passwords": return owner != null ? Loc.F("Secure.Secrets.Named.Passwords", owner) : FileName(r.Path);
                case "cookies": return owner != null ? Loc.F("Secure.Secrets.Named.Cookies", owner) : FileName(r.Path);
                case "wallet": return Loc.F("Secure.Secrets.Named.Wallet", owner ?? FileName(r.Path));
                default: return FileName(r.Path);
            }
        }

        /// <summary>The last part of a path written with either separator.</summary>
        static string FileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        /// <summary>The browser or program whose store the path is in.</summary>
        static string Owner(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var p = path.Replace('/', '\\');
            if (p.IndexOf(@"\Google\Chrome\", StringComparison.OrdinalIgnoreCase) >= 0) return "Chrome";
            if (p.IndexOf(@"\Microsoft\Edge\", StringComparison.OrdinalIgnoreCase) >= 0) return "Edge";
            if (p.IndexOf(@"\BraveSoftware\", StringComparison.OrdinalIgnoreCase) >= 0) return "Brave";
            if (p.IndexOf(@"\Opera Software\", StringComparison.OrdinalIgnoreCase) >= 0) return "Opera";
            if (p.IndexOf(@"\Mozilla\Firefox\", StringComparison.OrdinalIgnoreCase) >= 0) return "Firefox";
            return null;
        }
    }
}
