/*
 * Words that mark an installed program as an "app tool" of the kind that gets bundled and left
 * behind: toolbars, search helpers, system "optimizers", driver updaters and the like.
 */
using System.Collections.Generic;

namespace Services.Filters
{
    public static class ProgramSoftwareFilter
    {
        public static List<string> GetAppToolsKeyWords()
        {
            return new List<string>
            {
                "toolbar", "search protect", "search helper", "browser helper", "speed up", "speedup", "booster",
                "optimizer", "pc cleaner", "registry cleaner", "driver updater", "driver booster", "coupon", "shopping assistant"
            };
        }
    }
}
