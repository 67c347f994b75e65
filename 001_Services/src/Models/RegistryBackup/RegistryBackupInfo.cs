/* One registry backup: a .reg file in the backup folder, with its name, size and when it was made;
   and the outcome of deleting or restoring backups (the files or lines that failed). */
using System;
using System.Collections.Generic;

namespace Services.Models.RegistryBackup
{
    public class RegistryBackupInfo
    {
        public string FilePath { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime CreatedTime { get; set; }
    }

    public class RegistryBackupResult
    {
        public List<string> Errors { get; } = new List<string>();
        public bool Success => Errors.Count == 0;
    }
}
