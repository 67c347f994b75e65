/*
 * The scan rules: which files are junk and which registry entries are errors. Load must run before
 * the active rules are read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IRulesEngine
    {
        Task Load();
        List<FileScanRule> GetActiveFileRules();
        List<RegistryScanRule> GetActiveRegistryRules();
    }
}
