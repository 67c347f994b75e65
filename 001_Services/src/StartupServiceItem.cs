/* One Windows service of the startup screen: the program it runs and whether it starts with Windows. */
namespace Services
{
    public class StartupServiceItem
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>The service's program (ImagePath, without arguments).</summary>
        public string Path { get; set; }
        public string Publisher { get; set; }
        /// <summary>The service's key, as the Rescue Center records it ("HKEY_LOCAL_MACHINE\SYSTEM\...").</summary>
        public string KeyPath { get; set; }
        /// <summary>The Start value: 2 automatic, 3 manual, 4 disabled.</summary>
        public int Start { get; set; }
        public bool Delayed { get; set; }
        /// <summary>How it starts, in words.</summary>
        public string StartText { get; set; }
        public bool StartsWithWindows { get; set; }
        public bool IsOurs { get; set; }
    }
}
