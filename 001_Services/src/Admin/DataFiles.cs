/*
 * Writes and deletes the small files that the app and the service share under the data folder;
 * the folder is made when it is missing.
 */
using System.IO;

namespace Services.Admin
{
    public static class DataFiles
    {
        public static void WriteAllText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static void Delete(string file)
        {
            if (File.Exists(file)) File.Delete(file);
        }
    }
}
