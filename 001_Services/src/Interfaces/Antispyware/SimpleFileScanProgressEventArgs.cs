/*
 * Progress of the scan of custom locations: the findings of one location, the objects read and the
 * share of the scan it stands for.
 */
using System;
using System.Collections.Generic;

namespace Services.Interfaces.Antispyware
{
    public class SimpleFileScanProgressEventArgs : EventArgs
    {
        public SimpleFileScanProgressEventArgs(List<IFix> errors, uint scannedObjects, float progress)
        {
            Errors = errors ?? new List<IFix>();
            ScannedObjects = scannedObjects;
            Progress = progress;
        }

        public List<IFix> Errors { get; }
        public uint ScannedObjects { get; }
        public float Progress { get; }
    }
}
