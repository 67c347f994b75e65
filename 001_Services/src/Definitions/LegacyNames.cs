/* Folder names that earlier releases of the program used for their data. */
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
    }
}
