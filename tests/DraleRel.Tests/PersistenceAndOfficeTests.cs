using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Services;
using Services.Persistence;
using Services.Rescue;
using Services.StartupManager;
using Services.TrustRating;
using Xunit;

namespace DraleRel.Tests
{
    /* What the persistence scan lists from a planted registry tree and Startup folder, and removes; Office add-ins read from a planted tree and turned off. */
    public class PersistenceAndOfficeTests
    {
        const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string NewKey() => @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");

        static PersistenceScanner Scanner(string keyPath, string startup, Func<string, TrustResult> rate = null)
        {
            return new PersistenceScanner
            {
                Registry = new RealRegistryTree(keyPath),
                StartupFolders = new[] { startup },
                IncludeTasks = false,
                TempFolders = new[] { Path.Combine(TestData.Root, "temp") },
                Rate = rate ?? (f => File.Exists(f) ? new TrustResult { Level = TrustLevel.Signed } : new TrustResult { Level = TrustLevel.Unknown, FileMissing = true }),
            };
        }

        [Fact]
        public void PersistenceScreenListsPlantedEntriesAndRemovesOne()
        {
            var keyPath = NewKey();
            try
            {
                var dir = TestData.NewFolder();
                var tool = Path.Combine(dir, "tool.exe");
                File.WriteAllText(tool, "x");
                var startup = TestData.NewFolder();
                File.WriteAllText(Path.Combine(startup, "helper.cmd"), "echo");
                var scanner = Scanner(keyPath, startup);
                scanner.Registry.SetValue("HKCU", RunPath, "Tool", "\"" + tool + "\" --tray", RegistryValueKind.String);
                scanner.Registry.SetValue("HKLM", RunPath, "Gone", Path.Combine(dir, "gone.exe"), RegistryValueKind.String);

                var items = scanner.Scan();
                Assert.Equal(new[] { "Tool", "Gone", "helper.cmd" }, items.Select(i => i.Name));
                var t = items[0];
                Assert.Equal(PersistenceScanner.RunKey, t.Category);
                Assert.Equal(tool, t.File);
                Assert.Equal(TrustLevel.Signed, t.Trust);
                Assert.Empty(t.Flags);
                Assert.False(t.MachineWide);
                Assert.Equal(new[] { PersistenceScanner.FlagMissing }, items[1].Flags);
                Assert.True(items[1].MachineWide);
                Assert.Equal(PersistenceScanner.StartupFolder, items[2].Category);

                var rescue = new RescueCenter(TestData.NewFolder());
                Assert.True(scanner.RemoveChecked(t, rescue).Done);
                Assert.Equal(new[] { "Gone", "helper.cmd" }, scanner.Scan().Select(i => i.Name));
                Assert.True(scanner.RemoveChecked(items[2], rescue).Done);
                Assert.False(File.Exists(Path.Combine(startup, "helper.cmd")));

                // Both removals were kept: undoing the first puts the Run value back.
                Assert.Equal(2, rescue.List().Count);
                Assert.Empty(rescue.Undo(rescue.List().Single(e => e.Steps.Any(s => s.Kind == "registry")).Id));
                Assert.Contains(scanner.Scan(), i => i.Name == "Tool");
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        [Fact]
        public void WarningSignsOutweighTheSignatureAndServicesAreLeftToTheUser()
        {
            var keyPath = NewKey();
            try
            {
                var scanner = Scanner(keyPath, TestData.NewFolder(), f => new TrustResult { Level = TrustLevel.Signed });
                var temp = Path.Combine(scanner.TempFolders[0], "upd.exe");
                scanner.Registry.SetValue("HKCU", RunPath, "Two", @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe -w hidden -enc SQBFAFgA", RegistryValueKind.String);
                scanner.Registry.SetValue("HKCU", RunPath, "One", temp, RegistryValueKind.String);
                scanner.Registry.SetValue("HKLM", @"SYSTEM\CurrentControlSet\Services\Updater", "Start", 2, RegistryValueKind.DWord);
                scanner.Registry.SetValue("HKLM", @"SYSTEM\CurrentControlSet\Services\Updater", "Type", 0x10, RegistryValueKind.DWord);
                scanner.Registry.SetValue("HKLM", @"SYSTEM\CurrentControlSet\Services\Updater", "ImagePath", @"""C:\Program Files\Upd\upd.exe""", RegistryValueKind.ExpandString);
                scanner.Registry.SetValue("HKLM", @"SYSTEM\CurrentControlSet\Services\Manual", "Start", 3, RegistryValueKind.DWord);
                scanner.Registry.SetValue("HKLM", @"SYSTEM\CurrentControlSet\Services\Manual", "Type", 0x10, RegistryValueKind.DWord);
                scanner.Registry.SetValue("HKLM", @"SYSTEM\CurrentControlSet\Services\Manual", "ImagePath", @"C:\Program Files\M\m.exe", RegistryValueKind.ExpandString);

                var items = scanner.Scan().ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
                Assert.Equal(TrustLevel.Dangerous, items["Two"].Trust);
                Assert.Contains(PersistenceScanner.FlagHidden, items["Two"].Flags);
                Assert.Contains(PersistenceScanner.FlagEncoded, items["Two"].Note);
                Assert.Equal(TrustLevel.Suspicious, items["One"].Trust);
                Assert.Equal(new[] { PersistenceScanner.FlagTemp }, items["One"].Flags);
                Assert.False(items.ContainsKey("Manual"));

                var service = items["Updater"];
                Assert.Equal(PersistenceScanner.Service, service.Category);
                Assert.False(PersistenceScanner.HasRemoval(service));
                Assert.Equal(CleanSkipReason.ManualRemoval, scanner.RemoveChecked(service, null).Reason);
                Assert.True(PersistenceScanner.HasRemoval(items["One"]));
                Assert.True(scanner.RemoveChecked(items["One"], null).Done);
                Assert.Equal(CleanSkipReason.AlreadyClean, scanner.RemoveChecked(items["One"], null).Reason);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        const string WordAddins = @"Software\Microsoft\Office\Word\Addins";

        [Fact]
        public void OfficeAddinsAreListedFromATestTreeAndTurnedOff()
        {
            var keyPath = NewKey();
            try
            {
                var reg = new RealRegistryTree(keyPath);
                var dll = Path.Combine(TestData.NewFolder(), "grammar.dll");
                File.WriteAllText(dll, "x");
                reg.SetValue("HKCU", WordAddins + @"\Grammar.Connect", "FriendlyName", "Grammar helper", RegistryValueKind.String);
                reg.SetValue("HKCU", WordAddins + @"\Grammar.Connect", "LoadBehavior", 3, RegistryValueKind.DWord);
                reg.SetValue("HKCR", @"Grammar.Connect\CLSID", "", "{11111111-2222-3333-4444-555555555555}", RegistryValueKind.String);
                reg.SetValue("HKCR", @"CLSID\{11111111-2222-3333-4444-555555555555}\InprocServer32", "", dll, RegistryValueKind.String);
                reg.SetValue("HKLM", @"Software\Microsoft\Office\Excel\Addins\Sheet.Tools", "Manifest", "file:///C:/Tools/Sheet.vsto|vstolocal", RegistryValueKind.String);
                reg.SetValue("HKLM", @"Software\Microsoft\Office\Excel\Addins\Sheet.Tools", "LoadBehavior", 2, RegistryValueKind.DWord);
                reg.SetValue("HKCU", @"Software\Microsoft\Office\16.0\Word\AddInLoadTimes", "Grammar.Connect", Times(400, 1500), RegistryValueKind.Binary);

                var all = OfficeAddins.Read(reg, f => new TrustResult { Level = TrustLevel.Signed, Publisher = "Grammar Inc" });
                Assert.Equal(2, all.Count);
                var word = all.Single(a => a.App == "Word");
                Assert.Equal("Grammar helper", word.Name);
                Assert.Equal(dll, word.File);
                Assert.Equal("COM add-in", word.Kind);
                Assert.True(word.Enabled);
                Assert.False(word.AllUsers);
                Assert.Equal(1500, word.LoadMs);
                Assert.Equal("Grammar Inc", word.Trust.Publisher);
                var excel = all.Single(a => a.App == "Excel");
                Assert.Equal("VSTO add-in", excel.Kind);
                Assert.True(excel.AllUsers);
                Assert.False(excel.Enabled);
                Assert.True(OfficeAddins.ShowLoadTimes(all));
                Assert.Contains(OfficeAddins.Apps, a => reg.SubKeyNames("HKCU", @"Software\Microsoft\Office\" + a + @"\Addins").Any());

                var rescue = new RescueCenter(TestData.NewFolder());
                Assert.Null(OfficeAddins.SetOn(reg, word, false, rescue));
                Assert.False(OfficeAddins.Read(reg, null).Single(a => a.App == "Word").Enabled);
                Assert.Empty(rescue.Undo(rescue.List().Single().Id));
                Assert.True(OfficeAddins.Read(reg, null).Single(a => a.App == "Word").Enabled);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        [Fact]
        public void OfficeOwnListsLockAnAddin()
        {
            var keyPath = NewKey();
            try
            {
                var reg = new RealRegistryTree(keyPath);
                var dll = @"C:\Addins\slow.dll";
                reg.SetValue("HKCU", WordAddins + @"\Slow.Addin", "LoadBehavior", 3, RegistryValueKind.DWord);
                reg.SetValue("HKCR", @"Slow.Addin\CLSID", "", "{AAAAAAAA-2222-3333-4444-555555555555}", RegistryValueKind.String);
                reg.SetValue("HKCR", @"CLSID\{AAAAAAAA-2222-3333-4444-555555555555}\InprocServer32", "", dll, RegistryValueKind.String);
                reg.SetValue("HKCU", @"Software\Microsoft\Office\16.0\Word\Resiliency\DisabledItems", "1A2B", Encoding.Unicode.GetBytes("xx" + dll + "\0Slow"), RegistryValueKind.Binary);
                reg.SetValue("HKCU", WordAddins + @"\Managed.Addin", "LoadBehavior", 3, RegistryValueKind.DWord);
                reg.SetValue("HKCU", @"Software\Policies\Microsoft\Office\16.0\Word\Resiliency\AddinList", "Managed.Addin", "1", RegistryValueKind.String);

                var all = OfficeAddins.Read(reg, null);
                Assert.True(all.Single(a => a.ProgId.Equals("Slow.Addin", StringComparison.OrdinalIgnoreCase)).DisabledByOffice);
                var managed = all.Single(a => a.ProgId.Equals("Managed.Addin", StringComparison.OrdinalIgnoreCase));
                Assert.True(managed.ManagedByPolicy);
                Assert.Null(managed.File);
                Assert.Null(managed.Trust);
                Assert.False(OfficeAddins.ShowLoadTimes(all));
                Assert.NotNull(OfficeAddins.SetOn(reg, managed, false, null));
                Assert.True(OfficeAddins.Read(reg, null).Single(a => a.ProgId.Equals("Managed.Addin", StringComparison.OrdinalIgnoreCase)).Enabled);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        static byte[] Times(params int[] ms)
        {
            return new[] { ms.Length }.Concat(ms).SelectMany(BitConverter.GetBytes).ToArray();
        }
    }
}
