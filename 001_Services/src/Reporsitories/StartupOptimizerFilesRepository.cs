/* Keeps a copy of each Startup-folder file the optimizer removes, in the per-user data folder
   (DraleRel\StartupOptimizer), under a name made unique by the time it was stored. */
using System;
using System.IO;
using Services.Definitions;
using Services.Interfaces;

namespace Services.Reporsitories
{
    public class StartupOptimizerFilesRepository : IStartupOptimizerFilesRepository
    {
        private readonly string _folder;

        public StartupOptimizerFilesRepository()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "StartupOptimizer"))
        {
        }

        public StartupOptimizerFilesRepository(string folder)
        {
            _folder = folder;
        }

        public string Store(string file)
        {
            Directory.CreateDirectory(_folder);
            var copy = Path.Combine(_folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Path.GetFileName(file));
            File.Copy(file, copy, true);
            return copy;
        }
    }
}
