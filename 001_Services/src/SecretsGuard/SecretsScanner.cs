/*
 * Looks through a folder tree for secrets written in plain text: cloud access keys and passwords in
 * text, script and settings files. Program data (AppData), package and source-control folders are
 * skipped, as are files over 1 MB; a folder or file that cannot be read is passed over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Services.SecretsGuard
{
    public static class SecretsScanner
    {
        public const long MaxFileSize = 1024 * 1024;

        static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".env", ".json", ".config", ".ini", ".cfg", ".conf", ".yml", ".yaml", ".xml", ".properties",
            ".ps1", ".bat", ".cmd", ".sh", ".py", ".js", ".ts", ".cs", ".md", ".csv", ".toml"
        };

        static readonly HashSet<string> SkipFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AppData", "node_modules", ".git", ".svn", ".hg", "bin", "obj", "packages", "$Recycle.Bin"
        };

        static readonly Regex Aws = new Regex(@"\b(AKIA|ASIA)[0-9A-Z]{16}\b", RegexOptions.Compiled);
        static readonly Regex Password = new Regex(@"(?i)\b(?:password|passwd|pwd)\b[""']?\s*[:=]\s*[""']?([^\s""',;]{4,})", RegexOptions.Compiled);

        public static List<FoundSecret> Scan(string root, CancellationToken token)
        {
            var found = new List<FoundSecret>();
            var folders = new Stack<string>();
            folders.Push(root);
            while (folders.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string folder = folders.Pop();
                string[] files, subs;
                try
                {
                    files = Directory.GetFiles(folder);
                    subs = Directory.GetDirectories(folder);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                foreach (var f in files)
                    if (Extensions.Contains(Path.GetExtension(f))) ScanFile(f, found);
                foreach (var d in subs)
                {
                    if (SkipFolders.Contains(Path.GetFileName(d))) continue;
                    // Junctions and links are not followed, so a folder is never walked twice.
                    try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                    folders.Push(d);
                }
            }
            return found;
        }

        static void ScanFile(string file, List<FoundSecret> found)
        {
            try
            {
                if (new FileInfo(file).Length > MaxFileSize) return;
                int n = 0;
                foreach (var line in File.ReadLines(file))
                {
                    n++;
                    foreach (Match m in Aws.Matches(line))
                        found.Add(new FoundSecret { Path = file, Line = n, Kind = "aws", Masked = Mask(m.Value) });
                    foreach (Match m in Password.Matches(line))
                        found.Add(new FoundSecret { Path = file, Line = n, Kind = "password", Masked = Mask(m.Groups[1].Value) });
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        /// <summary>The first four characters (one for a short secret), the rest as dots: "AKIA••••••••".</summary>
        public static string Mask(string secret)
        {
            int keep = secret.Length > 12 ? 4 : 1;
            return secret.Substring(0, keep) + new string('•', Math.Min(secret.Length - keep, 8));
        }
    }
}
