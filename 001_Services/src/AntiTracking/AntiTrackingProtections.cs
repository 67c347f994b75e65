/* The anti-tracking protections: browser policies against tracking and the Windows privacy settings. */
using System.Collections.Generic;

namespace Services.AntiTracking
{
    public static class AntiTrackingProtections
    {
        private const string ChromePolicy = @"SOFTWARE\Policies\Google\Chrome";
        private const string EdgePolicy = @"SOFTWARE\Policies\Microsoft\Edge";
        private const string BravePolicy = @"SOFTWARE\Policies\BraveSoftware\Brave";
        private const string FirefoxPolicy = @"SOFTWARE\Policies\Mozilla\Firefox";

        public static List<ProtectionDef> All => new List<ProtectionDef>
        {
            new ProtectionDef { Id = "cookies", Name = "Block tracking cookies", Description = "Stops ad companies from following you from site to site", Settings =
            {
                Policy("chrome", ChromePolicy, "BlockThirdPartyCookies", 1), Policy("edge", EdgePolicy, "BlockThirdPartyCookies", 1),
                Policy("brave", BravePolicy, "BlockThirdPartyCookies", 1), Policy("firefox", FirefoxPolicy + @"\Cookies", "Behavior", "reject-tracker")
            } },
            new ProtectionDef { Id = "strict", Name = "Strict tracking prevention", Description = "Turns on the strongest built-in tracker blocking", Settings =
            {
                Policy("edge", EdgePolicy, "TrackingPrevention", 3), Policy("firefox", FirefoxPolicy + @"\EnableTrackingProtection", "Value", 1),
                Policy("firefox", FirefoxPolicy + @"\EnableTrackingProtection", "Cryptomining", 1)
            } },
            new ProtectionDef { Id = "fingerprint", Name = "Fingerprint protection", Description = "Makes your browser harder to identify from its settings and hardware", Settings =
            {
                Policy("firefox", FirefoxPolicy + @"\EnableTrackingProtection", "Fingerprinting", 1)
            } },
            new ProtectionDef { Id = "donottrack", Name = "Tell sites not to sell your data", Description = "Sends Global Privacy Control and Do Not Track", Settings =
            {
                Policy("edge", EdgePolicy, "ConfigureDoNotTrack", 1)
            } },
            new ProtectionDef { Id = "adtopics", Name = "Turn off Chrome ad topics", Description = "Chrome stops guessing your interests for advertisers", Settings =
            {
                Policy("chrome", ChromePolicy, "PrivacySandboxAdTopicsEnabled", 0)
            } },
            new ProtectionDef { Id = "adid", Name = "Advertising ID", Description = "Apps can't use your ID to show you targeted ads", IsWindows = true, Settings =
            {
                new TrackingSetting { Root = "HKCU", Key = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", Name = "Enabled", OnValue = 0, OffValue = 1 }
            } },
            new ProtectionDef { Id = "telemetry", Name = "Diagnostic data", Description = "Sends Microsoft only the minimum Windows requires", IsWindows = true, Settings =
            {
                new TrackingSetting { Root = "HKLM", Key = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", Name = "AllowTelemetry", OnValue = 0 }
            } },
            new ProtectionDef { Id = "activity", Name = "Activity history", Description = "Windows stops recording what you open and do", IsWindows = true, Settings =
            {
                new TrackingSetting { Root = "HKLM", Key = @"SOFTWARE\Policies\Microsoft\Windows\System", Name = "PublishUserActivities", OnValue = 0 },
                new TrackingSetting { Root = "HKLM", Key = @"SOFTWARE\Policies\Microsoft\Windows\System", Name = "UploadUserActivities", OnValue = 0 }
            } },
            new ProtectionDef { Id = "tailored", Name = "Tailored ads and suggestions", Description = "No ads in the Start menu, lock screen or Settings", IsWindows = true, Settings =
            {
                new TrackingSetting { Root = "HKCU", Key = @"Software\Microsoft\Windows\CurrentVersion\Privacy", Name = "TailoredExperiencesWithDiagnosticDataEnabled", OnValue = 0, OffValue = 1 },
                new TrackingSetting { Root = "HKCU", Key = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", Name = "SystemPaneSuggestionsEnabled", OnValue = 0, OffValue = 1 }
            } },
        };

        private static TrackingSetting Policy(string browser, string key, string name, object on)
        {
            return new TrackingSetting { Root = "HKCU", Key = key, Name = name, OnValue = on, Browser = browser };
        }
    }
}
