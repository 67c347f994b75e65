/*
 * Path rules shared by the protection components: once NoNetwork is set (the service sets it at
 * start), UNC paths and mapped network drives are skipped, so a share that hangs cannot stall them.
 */
using System;
using System.IO;

namespace Services.Utils
{
    public static class PathProbe
    {
        public static bool NoNetwork { get; set; }

        /// <summary>True for a \\server\share path or a drive letter that maps a network share.</summary>
        public static bool IsNetwork(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var p = path.Trim().Trim('"');
            if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return true;
            // \\?\ and \\.\ are local device paths, not shares
            if (p.StartsWith(@"\\?\") || p.StartsWith(@"\\.\")) return false;
            if (p.StartsWith(@"\\") || p.StartsWith("//")) return true;
            if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))
            {
                try { return new DriveInfo(p.Substring(0, 1)).DriveType == DriveType.Network; }
                catch (Exception) { return false; }
            }
            return false;
        }

        /// <summary>Whether a protection component should leave this path alone.</summary>
        public static bool Skip(string path)
        {
            return NoNetwork && IsNetwork(path);
        }

        /// <summary>Exists check that never touches the network while NoNetwork is set.</summary>
        public static bool Exists(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || Skip(path)) return false;
            try { return File.Exists(path) || Directory.Exists(path); }
            catch (Exception) { return false; }
        }
    }
}
