/*
 * One progress report of a drive shred: which drive (1-based, of how many), the stage ("Analyzing
 * drive", "Shredding drive", "Clearing data..", "Drive shred finished") and its own 0-100 progress,
 * the file or message of the moment, and the time left in milliseconds (-1 when unknown).
 */
using System;

namespace Services.Interfaces.DriveShredder
{
    public class DriveShredderProgressEventArgs : EventArgs
    {
        public int CurrentDrive { get; set; }
        public int TotalDrives { get; set; }
        public string DriveName { get; set; }
        public string Stage { get; set; }
        public double StageProgress { get; set; }
        public string FileNameOrMessage { get; set; }
        public double EtaMS { get; set; } = -1;
    }
}
