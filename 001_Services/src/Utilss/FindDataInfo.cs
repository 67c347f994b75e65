/*
 * One file found by the duplicate scan: its full path, the Win32 find data it was listed with
 * (size and times as two 32-bit halves), and the group of identical files it belongs to.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Services.Utilss
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATA
    {
        public FileAttributes dwFileAttributes;
        public FILETIME ftCreationTime;
        public FILETIME ftLastAccessTime;
        public FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    public class FindDataInfo
    {
        public FindDataInfo(string fullPath, WIN32_FIND_DATA findData)
        {
            FullPath = fullPath;
            FindData = findData;
        }

        /// <summary>Find data read from a FileInfo, for files not listed through FindFirstFile.</summary>
        public FindDataInfo(FileInfo file)
        {
            FullPath = file.FullName;
            long write = file.LastWriteTimeUtc.ToFileTimeUtc(), created = file.CreationTimeUtc.ToFileTimeUtc(), access = file.LastAccessTimeUtc.ToFileTimeUtc();
            FindData = new WIN32_FIND_DATA
            {
                dwFileAttributes = file.Attributes,
                ftCreationTime = ToFileTime(created),
                ftLastAccessTime = ToFileTime(access),
                ftLastWriteTime = ToFileTime(write),
                nFileSizeHigh = (uint)(file.Length >> 32),
                nFileSizeLow = unchecked((uint)file.Length),
                cFileName = file.Name
            };
        }

        public WIN32_FIND_DATA FindData { get; }
        public string FullPath { get; }
        /// <summary>Files with the same GroupId are copies of each other.</summary>
        public int GroupId { get; set; }

        private static FILETIME ToFileTime(long value)
        {
            return new FILETIME { dwHighDateTime = (int)(value >> 32), dwLowDateTime = unchecked((int)value) };
        }
    }
}
