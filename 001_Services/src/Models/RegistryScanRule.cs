/*
 * A registry rule: what the registry scanner checks under Key (a full path starting with the hive)
 * and which error type it reports. Setting names the scan option that switches the rule on.
 */
using Services.Definitions;

namespace Services.Models
{
    public enum RegistryCheck
    {
        /// <summary>Each value of the key names a file (its data, or its name for SharedDLLs-style keys) that must exist.</summary>
        ValuesPointToFiles,
        /// <summary>Each value's name is the path of a file that must exist.</summary>
        ValueNamesPointToFiles,
        /// <summary>Each subkey's ValueName (default value when empty) names a file that must exist.</summary>
        SubKeysPointToFiles,
        /// <summary>Each subkey's ValueName (default value when empty) names a folder or file that must exist.</summary>
        SubKeysPointToPaths,
        /// <summary>Each subkey must hold at least one value or subkey.</summary>
        EmptySubKeys,
        /// <summary>Each subkey's value ValueName must name an existing ProgID key under HKEY_CLASSES_ROOT.</summary>
        SubKeysPointToKeys
    }

    public class RegistryScanRule
    {
        public ErrorTypes Category { get; set; }
        /// <summary>The category text the results show, e.g. "Application Paths".</summary>
        public string Name { get; set; }
        public string Key { get; set; }
        public RegistryCheck Check { get; set; }
        public string ValueName { get; set; }
        public string Setting { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
