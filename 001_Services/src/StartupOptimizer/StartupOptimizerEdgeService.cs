/* The extensions of Edge, from its user-data folder. */
using System;
using System.IO;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.StartupOptimizer.ChromiumBase;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerEdgeService : ChromiumStartupOptimizerServiceBase, IStartupOptimizerEdgeService
    {
        public StartupOptimizerEdgeService(ILog logger)
            : base(logger, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data"))
        {
        }
    }
}
