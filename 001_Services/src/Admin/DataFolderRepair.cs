/*
 * Run first when the service starts: brings back the shared data folder and the protection hosts'
 * folders inside it if they are gone, and takes off deny rules left on them by a protection host
 * that did not stop cleanly. Folders that are there and intact are left as they are.
 */
using System;
using System.IO;
using System.Security.AccessControl;

namespace Services.Admin
{
    public static class DataFolderRepair
    {
        public static readonly string[] Folders = { "", "Blocker", "Ransomware", "NetworkMonitor", "GameReport", "SecretsGuard" };

        public static void Run(Action<string> log)
        {
            foreach (var name in Folders)
            {
                string dir = Path.Combine(ProtectionHost.DataRoot, name);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    log?.Invoke("[Security] data folder recreated: " + dir);
                }
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) continue;
                var acl = Directory.GetAccessControl(dir);
                bool changed = false;
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
                {
                    if (rule.AccessControlType != AccessControlType.Deny) continue;
                    acl.RemoveAccessRuleSpecific(rule);
                    changed = true;
                }
                if (!changed) continue;
                Directory.SetAccessControl(dir, acl);
                log?.Invoke("[Security] deny rules taken off " + dir);
            }
        }
    }
}
