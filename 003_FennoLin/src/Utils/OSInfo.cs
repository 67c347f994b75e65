/* The Windows the program runs on, as the diagnostic log names it: product name and edition from
   the registry, 32 or 64 bit, service pack and version number. */
using System;
using Microsoft.Win32;

namespace FennoLin.Utils
{
    public static class OSInfo
    {
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static string Name => Read("ProductName") ?? Environment.OSVersion.Platform.ToString();

        public static string Edition => Read("EditionID") ?? "";

        public static int Bits => Environment.Is64BitOperatingSystem ? 64 : 32;

        public static string ServicePack => Environment.OSVersion.ServicePack;

        public static string VersionString => Environment.OSVersion.Version.ToString();

        private static string Read(string valueName)
        {
            try
            {
                return Registry.GetValue(CurrentVersionKey, valueName, null) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
