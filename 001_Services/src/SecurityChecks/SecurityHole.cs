/*
 * One Windows setting that can leave a PC open to attack, as the security check reads it and the fix
 * writes it: the machine part (below HKLM) and/or the user part (below HKCU), the value Windows
 * assumes when it is missing, when the setting counts as on, and the value the fix writes.
 */
using System;

namespace Services.SecurityChecks
{
    public class SecurityHole
    {
        public string Id;
        public bool Machine;
        public bool User;
        public string Path;
        public string Value;
        public int Default;
        public Func<int, bool> IsOn;
        public int Recommended;
        /// <summary>The fix takes effect after a restart.</summary>
        public bool Restart;

        public bool RecommendOn => IsOn(Recommended);

        public static readonly SecurityHole[] All =
        {
            new SecurityHole { Id = "uac", Machine = true, Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", Value = "EnableLUA", Default = 1, IsOn = v => v != 0, Recommended = 1, Restart = true },
            new SecurityHole { Id = "uacprompt", Machine = true, Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", Value = "ConsentPromptBehaviorAdmin", Default = 5, IsOn = v => v != 0, Recommended = 5 },
            new SecurityHole { Id = "autorun", Machine = true, User = true, Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", Value = "NoDriveTypeAutoRun", Default = 0x91, IsOn = v => (v & 0xFF) != 0xFF, Recommended = 0xFF },
            new SecurityHole { Id = "smb1", Machine = true, Path = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", Value = "SMB1", Default = 0, IsOn = v => v != 0, Recommended = 0, Restart = true },
            new SecurityHole { Id = "rdp", Machine = true, Path = @"SYSTEM\CurrentControlSet\Control\Terminal Server", Value = "fDenyTSConnections", Default = 1, IsOn = v => v == 0, Recommended = 1 },
            new SecurityHole { Id = "remoteassistance", Machine = true, Path = @"SYSTEM\CurrentControlSet\Control\Remote Assistance", Value = "fAllowToGetHelp", Default = 1, IsOn = v => v != 0, Recommended = 0 },
            new SecurityHole { Id = "smartscreen", Machine = true, Path = @"SOFTWARE\Policies\Microsoft\Windows\System", Value = "EnableSmartScreen", Default = 1, IsOn = v => v != 0, Recommended = 1 },
            new SecurityHole { Id = "lmhash", Machine = true, Path = @"SYSTEM\CurrentControlSet\Control\Lsa", Value = "NoLMHash", Default = 1, IsOn = v => v == 0, Recommended = 1, Restart = true },
            new SecurityHole { Id = "wdigest", Machine = true, Path = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", Value = "UseLogonCredential", Default = 0, IsOn = v => v != 0, Recommended = 0 },
            new SecurityHole { Id = "fileext", User = true, Path = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", Value = "HideFileExt", Default = 1, IsOn = v => v == 0, Recommended = 0 },
        };
    }
}
