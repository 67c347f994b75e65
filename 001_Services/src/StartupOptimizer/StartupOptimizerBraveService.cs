/* The extensions of Brave, from its user-data folder. */
using System;
using System.IO;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.StartupOptimizer.ChromiumBase;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerBraveService : ChromiumStartupOptimizerServiceBase, IStartupOptimizerBraveService
    {
        public StartupOptimizerBraveService(ILog logger)
            : base(logger, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveSoftware", "Brave-Browser", "User Data"))
        {
        }
    }
}
