/*
 * What the registry and file scanners share: the streams of findings, progress and live counters,
 * and reading the scan option that switches a rule on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Interfaces;
using Services.Models;

namespace Services.Scanning
{
    public abstract class ScanEngine : IErrorSource
    {
        internal readonly Publisher<IEnumerable<IFix>> Found = new Publisher<IEnumerable<IFix>>();
        internal readonly Publisher<ProgressBarScanProgress> Progress = new Publisher<ProgressBarScanProgress>();
        internal readonly Publisher<LiveStatisticsScanProgressStatus> Live = new Publisher<LiveStatisticsScanProgressStatus>();

        protected readonly ILog Logger;
        protected readonly ScanExclusions Exclusions;

        protected ScanEngine(ILog logger, ScanExclusions exclusions)
        {
            Logger = logger;
            Exclusions = exclusions ?? new ScanExclusions();
        }

        public IDisposable Subscribe(IObserver<IEnumerable<IFix>> observer) => Found.Subscribe(observer);
        public IDisposable Subscribe(IObserver<ProgressBarScanProgress> observer) => Progress.Subscribe(observer);
        public IDisposable Subscribe(IObserver<LiveStatisticsScanProgressStatus> observer) => Live.Subscribe(observer);

        /// <summary>
        /// Whether the option a rule names is on. The option is looked up by name among the bool
        /// switches of every settings area; a rule naming no option, or one no area has, is on.
        /// </summary>
        public static bool IsOptionOn(IScannerSettings settings, string option)
        {
            if (settings == null || string.IsNullOrEmpty(option)) return true;
            var areas = new object[] { settings.RegistryErrors, settings.WindowsExplorer, settings.WindowsFiles, settings.InternetExplorer,
                settings.Chrome, settings.Edge, settings.Firefox, settings.Opera, settings.SoftwareUpdates };
            foreach (var area in areas.Where(a => a != null))
            {
                var p = area.GetType().GetProperty(option);
                if (p != null && p.PropertyType == typeof(bool))
                    return (bool)p.GetValue(area);
            }
            return true;
        }

        public virtual void Dispose()
        {
            Found.Complete();
            Progress.Complete();
            Live.Complete();
        }
    }
}
