/* The registry tree the startup manager's readers walk (right-click menu, Office add-ins); a RealRegistry. */
namespace Services.StartupManager
{
    public class RealRegistryTree : RealRegistry
    {
        public RealRegistryTree() { }

        /// <param name="baseKey">A path under HKCU that holds one subkey per hive; null for the real hives.</param>
        public RealRegistryTree(string baseKey) : base(baseKey) { }
    }
}
