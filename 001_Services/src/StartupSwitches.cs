/*
 * The startup screen's switches that write Windows settings. A service is switched on by setting
 * it to start automatically, off by setting it to manual start, so it still runs when a program
 * asks for it; its Start value is kept in the Rescue Center first.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Services.Localization;
using Services.Rescue;

namespace Services
{
    public static class StartupSwitches
    {
        /// <summary>Null when done, else the message to show; on success the item shows the new state.</summary>
        public static string SetService(RescueCenter rescue, StartupServiceItem s, bool on)
        {
            var start = on ? 2 : 3;
            RescueTransaction t = null;
            try
            {
                try
                {
                    t = rescue?.Begin("startup", Loc.F("Optimize.Startup.Services.RescueTitle", s.DisplayName));
                    t?.KeepRegistryValue(s.KeyPath, "Start");
                }
                catch (Exception) { t?.Discard(); t = null; }
                using (var key = RescueRegistry.Open(s.KeyPath, true))
                    key.SetValue("Start", start, RegistryValueKind.DWord);
                t?.Commit();
                s.Start = start;
                s.StartsWithWindows = on;
                s.StartText = StartupServices.StartText(start, s.Delayed);
                return null;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException || ex is ArgumentException)
            {
                t?.Discard();
                return Loc.F("Optimize.Startup.Services.WriteFailed", s.DisplayName, ex.Message);
            }
        }
    }
}
