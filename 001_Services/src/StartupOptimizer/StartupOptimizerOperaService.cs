/* The extensions of Opera, from its user-data folder. */
using System;
using System.IO;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.StartupOptimizer.ChromiumBase;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerOperaService : ChromiumStartupOptimizerServiceBase, IStartupOptimizerOperaService
    {
        public StartupOptimizerOperaService(ILog logger)
            : base(logger, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera Stable"))
        {
        }
    }
}
