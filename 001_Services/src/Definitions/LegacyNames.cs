/* Folder names that earlier releases of the program used for their data, and their move to the current one. */
using System.IO;

namespace Services.Definitions
{
    public static class LegacyNames
    {
        public static readonly string[] DataFolders = { "Belvarex" };

        public static string FirstExistingFolder(string root)
        {
            foreach (var name in DataFolders)
            {
                var dir = Path.Combine(root, name);
                if (Directory.Exists(dir))
                    return dir;
            }
            return null;
        }

        /// <summary>Moves the first earlier folder under root to current unless current exists; true when moved.</summary>
        public static bool MoveToCurrent(string root, string current)
        {
            var target = Path.Combine(root, current);
            var legacy = Directory.Exists(target) ? null : FirstExistingFolder(root);
            if (legacy == null)
                return false;
            Directory.Move(legacy, target);
            return true;
        }
    }
}
