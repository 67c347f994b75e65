/*
 * Compacts a registry hive the way Windows allows for a hive in use: the key is saved to a fresh,
 * gap-free file (RegSaveKeyEx, needs the backup privilege) and Windows is told to load that file
 * in its place at the next start (RegReplaceKey, needs the restore privilege), keeping the old file
 * beside it. The files live in the compactor's work folder; after the restart the old copies are
 * no longer in use and CleanUpAfterRestart deletes them. RemoveOldRunOnce drops the RunOnce entry
 * older versions left to do that clean-up.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Services.Definitions;

namespace Services.Tuneup
{
    public class RegistryCompactor
    {
        internal const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        internal const string RunOnceName = Constants.REGISTRY_APP_NAME + "RegistryCleanup";

        public RegistryCompactor(string workFolder)
        {
            WorkFolder = workFolder;
        }

        public string WorkFolder { get; }

        /// <summary>The compactor on the Windows volume's shared data folder.</summary>
        public static RegistryCompactor Real()
        {
            return new RegistryCompactor(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "RegistryCompact"));
        }

        public static void RemoveOldRunOnce()
        {
            RemoveOldRunOnce(Registry.LocalMachine);
            RemoveOldRunOnce(Registry.CurrentUser);
        }

        internal static void RemoveOldRunOnce(RegistryKey hive)
        {
            using (var key = hive.OpenSubKey(RunOnceKey, true))
                key?.DeleteValue(RunOnceName, false);
        }

        /// <summary>Deletes the hive files the last compaction left; files still in use stay.</summary>
        public void CleanUpAfterRestart()
        {
            if (!Directory.Exists(WorkFolder)) return;
            foreach (var file in Directory.GetFiles(WorkFolder))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Saves the hive of the open key compacted and has Windows swap it in at the next start.</summary>
        public void Compact(RegistryKey key, string name)
        {
            Directory.CreateDirectory(WorkFolder);
            var fresh = Path.Combine(WorkFolder, name + ".new");
            var old = Path.Combine(WorkFolder, name + ".old");
            if (File.Exists(fresh)) File.Delete(fresh);
            EnablePrivilege("SeBackupPrivilege");
            EnablePrivilege("SeRestorePrivilege");
            int rc = RegSaveKeyEx(key.Handle, fresh, IntPtr.Zero, REG_LATEST_FORMAT);
            if (rc != 0) throw new Win32Exception(rc);
            rc = RegReplaceKey(key.Handle, null, fresh, old);
            if (rc != 0) throw new Win32Exception(rc);
        }

        /// <summary>The number of pieces the file lies in on its volume (1 = in one piece).</summary>
        public static int FragmentsOf(string file)
        {
            using (var handle = CreateFile(file, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                long start = 0;
                int extents = 0;
                var output = new byte[16 + 16 * 512];
                while (true)
                {
                    int returned;
                    bool ok = DeviceIoControl(handle, FSCTL_GET_RETRIEVAL_POINTERS, ref start, sizeof(long), output, output.Length, out returned, IntPtr.Zero);
                    int error = Marshal.GetLastWin32Error();
                    if (!ok && error != ERROR_MORE_DATA) throw new Win32Exception(error);
                    int count = BitConverter.ToInt32(output, 0);
                    extents += count;
                    if (ok || count == 0) return Math.Max(extents, 1);
                    start = BitConverter.ToInt64(output, 16 + 16 * (count - 1));
                }
            }
        }

        private static void EnablePrivilege(string privilege)
        {
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) return;
            try
            {
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (LookupPrivilegeValue(null, privilege, out tp.Luid))
                    AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        private const int REG_LATEST_FORMAT = 2;
        private const uint FSCTL_GET_RETRIEVAL_POINTERS = 0x00090073;
        private const int ERROR_MORE_DATA = 234;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSaveKeyEx(SafeRegistryHandle hKey, string lpFile, IntPtr lpSecurityAttributes, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegReplaceKey(SafeRegistryHandle hKey, string lpSubKey, string lpNewFile, string lpOldFile);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref long input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
    }
}
