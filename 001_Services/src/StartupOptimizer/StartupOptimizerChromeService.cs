/* The extensions of Chrome, from its user-data folder. */
using System;
using System.IO;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.StartupOptimizer.ChromiumBase;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerChromeService : ChromiumStartupOptimizerServiceBase, IStartupOptimizerChromeService
    {
        public StartupOptimizerChromeService(ILog logger)
            : base(logger, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data"))
        {
        }
    }
}
