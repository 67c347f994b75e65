/*
 * Progress of the application scan. Each event carries one kind of payload: the progress of an
 * area, the application and area being scanned, the file or registry errors found, the errors of
 * one application once it is done, or (Finish) all the errors at the end.
 */
using System;
using System.Collections.Generic;
using Services.Interfaces;

namespace Services.AppScanner
{
    public enum AppScanProgressEventTpye
    {
        ScanAreaProgress,
        ScanState,
        FileError,
        RegistryError,
        ApplicationScanned,
        Finish
    }

    public class AppScanProgressEventArgs : EventArgs
    {
        public AppScanProgressEventArgs(AppScanProgressEventTpye type, string application, string scanArea, float progress, List<IFix> errors)
        {
            Type = type;
            Application = application;
            ScanArea = scanArea;
            Progress = progress;
            Errors = errors ?? new List<IFix>();
        }

        public AppScanProgressEventTpye Type { get; }
        public string Application { get; }
        public string ScanArea { get; }
        public float Progress { get; }
        public List<IFix> Errors { get; }
    }
}
