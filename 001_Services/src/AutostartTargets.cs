/* The program files that start with Windows, from the Run keys and Startup folders. */
using System.Collections.Generic;
using System.Linq;

namespace Services
{
    public static class AutostartTargets
    {
        /// <summary>The distinct program paths; entries switched off are included only when asked for.</summary>
        public static List<string> Get(bool includeDisabled)
        {
            using (WindwsStartupOptimizerUtils.Quick())
                return new WindwsStartupOptimizerUtils(null).getStartupItemList()
                    .Where(i => includeDisabled || i.IsEnabled)
                    .Select(i => i.Type == Definitions.StartupItemTypes.Registry ? WindwsStartupOptimizerUtils.ExePart(i.File) : i.File)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
