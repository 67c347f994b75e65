/*
 * The Scan Results tiles: one group per area (Windows, Applications, Browsers, Custom Locations,
 * Spyware) with the number of findings and their size, filled finding by finding as the scan
 * engine reports them. A file finding counts its files and bytes in its area; a spyware finding
 * counts one file and its size when known. While Quiet is set, updates raise no notifications and
 * NotifyPropertyChanged refreshes everything at the end of the batch.
 */
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Services.Interfaces.Antispyware;
using Services.Utils;

namespace FennoLin.ViewModels
{
    public class ScanResultsViewModel : BindableBase
    {
        public const string WindowsArea = "Windows";
        public const string ApplicationsArea = "Applications";
        public const string BrowsersArea = "Browsers";
        public const string CustomLocationsArea = "Custom Locations";
        public const string SpywareArea = "Spyware";

        private static readonly string[] BrowserCategories =
            { "Google Chrome", "Mozilla Firefox", "Opera", "Microsoft Edge", "Internet Explorer" };

        private readonly object _sync = new object();
        private ulong? _windowsFilesSize = 0;
        private ulong? _applicationFileSize = 0;
        private ulong? _junkFilesSize = 0;

        public ScanResultsViewModel()
        {
            Groups = new List<ScanResultsGroup>
            {
                new ScanResultsGroup(WindowsArea),
                new ScanResultsGroup(ApplicationsArea),
                new ScanResultsGroup(BrowsersArea),
                new ScanResultsGroup(CustomLocationsArea),
                new ScanResultsGroup(SpywareArea)
            };
        }

        /// <summary>The area tiles, in the order they are shown.</summary>
        public List<ScanResultsGroup> Groups { get; }

        public bool Quiet { get; set; }

        /// <summary>Bytes of Windows files loaded as leftover results.</summary>
        public ulong? WindowsFilesSize
        {
            get { return _windowsFilesSize; }
            set { SetValue(ref _windowsFilesSize, value, nameof(WindowsFilesSize)); }
        }

        /// <summary>Bytes of application leftovers handed over by the uninstaller.</summary>
        public ulong? ApplicationFileSize
        {
            get { return _applicationFileSize; }
            set { SetValue(ref _applicationFileSize, value, nameof(ApplicationFileSize)); }
        }

        public ulong? JunkFilesSize
        {
            get { return _junkFilesSize; }
            set { SetValue(ref _junkFilesSize, value, nameof(JunkFilesSize)); }
        }

        public ulong TotalCount => Groups.Aggregate(0UL, (sum, g) => sum + g.Count);

        public ulong TotalSize => Groups.Aggregate(0UL, (sum, g) => sum + g.Size);

        public ScanResultsGroup GroupOf(string area) => Groups.FirstOrDefault(g => g.Area == area);

        /// <summary>Adds one finding (a FileFix or a FileSpyware) to its area's tile; other kinds are ignored.</summary>
        public void OnError(object error)
        {
            ScanResultsGroup group;
            ulong count, size;
            if (error is FileFix fileFix)
            {
                group = GroupOf(AreaOf(fileFix.RootCategory));
                count = fileFix.nFilesNumber;
                size = fileFix.nFileSize;
            }
            else if (error is FileSpyware spyware)
            {
                group = GroupOf(SpywareArea);
                count = 1;
                size = spyware.Size > 0 ? (ulong)spyware.Size : 0;
            }
            else
                return;

            lock (_sync)
                group.Add(count, size, !Quiet);
            if (!Quiet)
            {
                RaisePropertyChanged(nameof(TotalCount));
                RaisePropertyChanged(nameof(TotalSize));
            }
        }

        /// <summary>Empties every tile and size for a new scan.</summary>
        public void ResetStatistics()
        {
            lock (_sync)
                Groups.ForEach(g => g.Reset());
            WindowsFilesSize = 0;
            ApplicationFileSize = 0;
            JunkFilesSize = 0;
            NotifyPropertyChanged();
        }

        /// <summary>Tells the view every value may have changed (after a quiet batch).</summary>
        public void NotifyPropertyChanged()
        {
            Groups.ForEach(g => g.Notify());
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>The tile a finding's root category belongs to: every browser shares one.</summary>
        public static string AreaOf(string rootCategory)
        {
            if (BrowserCategories.Contains(rootCategory))
                return BrowsersArea;
            if (rootCategory == ApplicationsArea || rootCategory == CustomLocationsArea)
                return rootCategory;
            return WindowsArea;
        }

        private void SetValue(ref ulong? field, ulong? value, string name)
        {
            if (Quiet)
                field = value;
            else
                SetProperty(ref field, value, name);
        }
    }

    /// <summary>One area tile: its findings and their bytes.</summary>
    public class ScanResultsGroup : BindableBase
    {
        public ScanResultsGroup(string area)
        {
            Area = area;
        }

        public string Area { get; }
        public ulong Count { get; private set; }
        public ulong Size { get; private set; }
        public bool HasErrors => Count > 0;

        internal void Add(ulong count, ulong size, bool notify)
        {
            Count += count;
            Size += size;
            if (notify)
                Notify();
        }

        internal void Reset()
        {
            Count = 0;
            Size = 0;
        }

        internal void Notify()
        {
            RaisePropertyChanged(nameof(Count));
            RaisePropertyChanged(nameof(Size));
            RaisePropertyChanged(nameof(HasErrors));
        }
    }
}
