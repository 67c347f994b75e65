/*
 * The safe-mode flag: a file in the all-users data folder, so the service sees it too. The main
 * program sets it when it starts in safe mode and clears it when the user leaves safe mode; while
 * it is on, the service keeps its protection parts off.
 */
using System;
using System.IO;

namespace Services.Startup
{
    public static class SafeModeFlag
    {
        public static string FlagFile
        {
            get { return Path.Combine(Admin.ProtectionHost.DataRoot, "safe-mode.flag"); }
        }

        public static bool IsOn()
        {
            try { return File.Exists(FlagFile); }
            catch (Exception) { return false; }
        }

        public static void Set(bool on)
        {
            try
            {
                if (on)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FlagFile));
                    File.WriteAllText(FlagFile, DateTime.UtcNow.ToString("o"));
                }
                else if (File.Exists(FlagFile))
                {
                    File.Delete(FlagFile);
                }
            }
            catch (Exception) { }
        }
    }
}
