/* One step of a registry defragmentation: a hive file analysed (with the number of pieces it lies
   in on disk), being compacted or compacted, or the progress of either phase (0-100). */
using System;
using Services.Tuneup;

namespace Services.Interfaces.Tuneup
{
    public class RegistryDefragProgressEventArgs : EventArgs
    {
        public RegistryDefragProgressEventArgs(ProgressType progressType, string filePath, int fileFragments, double progress)
        {
            ProgressType = progressType;
            FilePath = filePath;
            FileFragments = fileFragments;
            Progress = progress;
        }

        public ProgressType ProgressType { get; }
        public string FilePath { get; }
        public int FileFragments { get; }
        public double Progress { get; }
    }
}
