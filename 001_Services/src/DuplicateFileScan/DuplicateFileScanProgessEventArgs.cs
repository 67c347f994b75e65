/* A step of the duplicate scan: how far it is (0-100), what it is looking at, and the copies found
   since the step before (empty when none). */
using System;
using System.Collections.Generic;
using Services.Utilss;

namespace Services.DuplicateFileScan
{
    public class DuplicateFileScanProgessEventArgs : EventArgs
    {
        public DuplicateFileScanProgessEventArgs(double scanProgress, string folderOrFile, List<FindDataInfo> duplicateFiles)
        {
            ScanProgress = scanProgress;
            FolderOrFile = folderOrFile;
            DuplicateFiles = duplicateFiles;
        }

        public double ScanProgress { get; }
        public string FolderOrFile { get; }
        public List<FindDataInfo> DuplicateFiles { get; }
    }
}
