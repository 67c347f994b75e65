/*
 * Lists the drives the drive shredder offers (fixed and removable drives that are ready), tells
 * their kind from Windows' disk records (bus type, media type, model), and answers the checks made
 * again just before a wipe: is the drive still there, may it be wiped whole, what does it hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Services.Definitions;

namespace Services
{
    public static class ShredDrives
    {
        public static List<ShredDrive> List()
        {
            var systemRoot = RootOf(Environment.SystemDirectory);
            var appRoot = RootOf(AppDomain.CurrentDomain.BaseDirectory);
            var drives = new List<ShredDrive>();
            foreach (var di in DriveInfo.GetDrives())
            {
                try
                {
                    if (!di.IsReady || (di.DriveType != DriveType.Fixed && di.DriveType != DriveType.Removable)) continue;
                    var d = new ShredDrive
                    {
                        Root = di.RootDirectory.FullName,
                        Letter = di.Name.TrimEnd('\\', '/'),
                        Label = di.VolumeLabel,
                        FileSystem = di.DriveFormat,
                        FreeBytes = di.TotalFreeSpace,
                        TotalBytes = di.TotalSize,
                        Kind = di.DriveType == DriveType.Removable ? ShredDriveKind.UsbStick : ShredDriveKind.Internal,
                    };
                    if (d.Letter.Length == 0) d.Letter = d.Root;
                    Describe(d);
                    d.EntireBlocked = EntireBlockedReason(d.Root, systemRoot, appRoot);
                    drives.Add(d);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return drives;
        }

        public static bool Present(string root)
        {
            try { return !string.IsNullOrEmpty(root) && new DriveInfo(root).IsReady && Directory.Exists(root); }
            catch (Exception) { return false; }
        }

        /// <summary>"windows" for the drive Windows runs from, "app" for the one this program runs from, else null.</summary>
        public static string EntireBlockedReason(string root, string systemRoot, string appRoot)
        {
            if (SameRoot(root, systemRoot)) return "windows";
            if (SameRoot(root, appRoot)) return "app";
            return null;
        }

        /// <summary>The names of the first entries in the drive's top folder, folders first, each by name; count gets how many there are.</summary>
        public static List<string> FirstEntries(string root, int max, out int count)
        {
            var names = new List<string>();
            count = 0;
            try
            {
                var dir = new DirectoryInfo(root);
                var entries = dir.GetDirectories().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Cast<FileSystemInfo>()
                    .Concat(dir.GetFiles().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                    .Where(e => (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0).ToList();
                count = entries.Count;
                names.AddRange(entries.Take(max).Select(e => e.Name));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return names;
        }

        private static string RootOf(string path)
        {
            try { return Path.GetPathRoot(path); }
            catch (ArgumentException) { return null; }
        }

        private static bool SameRoot(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        // The disk behind the volume: its model, whether it hangs on USB or is a card reader, and
        // whether it is solid state. Without these records the drive keeps its plain kind.
        private static void Describe(ShredDrive d)
        {
            try
            {
                var letter = d.Letter.TrimEnd(':') + ":";
                using (var parts = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + letter + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                foreach (ManagementObject part in parts.Get())
                using (var disks = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + part["DeviceID"] + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                foreach (ManagementObject disk in disks.Get())
                {
                    d.Model = disk["Model"] as string;
                    var iface = disk["InterfaceType"] as string;
                    var media = (disk["MediaType"] as string) ?? "";
                    var index = Convert.ToInt32(disk["Index"]);
                    if (media.IndexOf("card", StringComparison.OrdinalIgnoreCase) >= 0 || (d.Model ?? "").IndexOf("SD", StringComparison.Ordinal) >= 0 && d.Kind == ShredDriveKind.UsbStick)
                        d.Kind = ShredDriveKind.MemoryCard;
                    else if (d.Kind == ShredDriveKind.Internal && string.Equals(iface, "USB", StringComparison.OrdinalIgnoreCase))
                        d.Kind = ShredDriveKind.ExternalDrive;
                    d.IsSsd = IsSolidState(index);
                    if (d.IsSsd && d.Kind == ShredDriveKind.Internal) d.Kind = ShredDriveKind.InternalSsd;
                    return;
                }
            }
            catch (Exception) { }
        }

        // MSFT_PhysicalDisk.MediaType: 3 = HDD, 4 = SSD.
        private static bool IsSolidState(int diskIndex)
        {
            using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId='" + diskIndex + "'"))
                foreach (ManagementObject pd in s.Get())
                    return Convert.ToInt32(pd["MediaType"]) == 4;
            return false;
        }
    }
}
