/*
 * A registry finding: the key (and value, when one value is at fault) that a registry rule found
 * invalid. Fixing it deletes that value, or the key when no value is named.
 */
using Services.Definitions;
using Services.Interfaces;

namespace Services.AppScanner
{
    public class RegistryFix : IFix
    {
        public RegistryFix(ErrorTypes errorType, string key, string valueName, string category, string description)
        {
            ErrorType = errorType;
            Key = key;
            ValueName = valueName;
            Category = category;
            Description = description;
        }

        public ErrorTypes ErrorType { get; }
        public FixTypes FixType => FixTypes.Registry;
        /// <summary>The full key path, starting with the hive name.</summary>
        public string Key { get; }
        /// <summary>The value at fault; null when the whole key is.</summary>
        public string ValueName { get; }
        public string Category { get; }
        public string Description { get; }
    }
}
