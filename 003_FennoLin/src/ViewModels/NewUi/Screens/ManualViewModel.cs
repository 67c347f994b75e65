/*
 * Models the manual-clean selection page, made of sections of checkable items. Each section has a
 * tri-state check that summarizes its enabled items and can set them all at once. A section
 * subscribes to its items when its Items list is assigned. It reports every user-driven change
 * through its Changed callback and re-raises IsChecked and Count. A section with no enabled items
 * keeps its own on/off value instead. ManualViewModel only holds the sections, the page commands
 * and a notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class CheckItem : BindableBase
    {
        /// <summary>
        /// Items start checked.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }

        public string Name { get; set; }
        public object Key { get; set; }

        public string Group { get; set; }
        public bool HasGroup => !string.IsNullOrEmpty(Group);

        public string Hint { get; set; }
        public bool HasHint => !string.IsNullOrEmpty(Hint);

        /// <summary>
        /// Disabled items are skipped by the section's IsChecked, Count and bulk setter, so they
        /// keep whatever state they already have.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
    }

    public class ManualSection : BindableBase
    {
        public const string ItemsUnit = "Items";
        public const string Apps = "Apps";
        public const string Locations = "Locations";

        private bool _isOpen;
        /// <summary>
        /// True while the bulk setter writes items, so each item's handler skips its own
        /// notification; the setter then raises once at the end.
        /// </summary>
        private bool _setting;
        /// <summary>
        /// Used only when the section has no enabled items, for example a section with an empty
        /// Items list.
        /// </summary>
        private bool _ownChecked = true;
        private List<CheckItem> _items = new List<CheckItem>();

        /// <summary>
        /// Called after a bulk set and after each individual item toggle, but not from SetOwn.
        /// </summary>
        public Action<ManualSection> Changed;

        public bool IsOpen { get => _isOpen; set => SetProperty(ref _isOpen, value); }

        /// <summary>
        /// Pro sections always read false. With 13 enabled items, 13 checked gives true, 0 gives
        /// false and 5 gives null, the indeterminate state. With no enabled items, the section's
        /// own value is returned.
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                if (IsPro) return false;
                var enabled = Items.Where(i => i.IsEnabled).ToList();
                if (enabled.Count == 0) return _ownChecked;
                var on = enabled.Count(i => i.IsChecked);
                if (on == 0) return false;
                return on == enabled.Count ? true : (bool?)null;
            }
            set
            {
                if (IsPro) return;
                // A null from an indeterminate click becomes false, so clicking a partly checked
                // section clears it.
                var on = value.GetValueOrDefault();
                if (Items.Any(i => i.IsEnabled))
                {
                    _setting = true;
                    foreach (var item in Items.Where(i => i.IsEnabled))
                        item.IsChecked = on;
                    _setting = false;
                }
                else
                {
                    _ownChecked = on;
                }
                Changed?.Invoke(this);
                // The item handlers were muted during the loop, so the section raises its
                // summaries once here.
                Raise();
            }
        }

        /// <summary>
        /// Sets the fallback value without calling Changed, so state can be restored in code; it
        /// only shows when the section has no enabled items.
        /// </summary>
        public void SetOwn(bool on)
        {
            _ownChecked = on;
            Raise();
        }

        public bool OwnChecked => _ownChecked;

        public string Name { get; set; }
        public string Key { get; set; }
        public string Note { get; set; }
        public bool HasNote => !string.IsNullOrEmpty(Note);
        public bool IsPro { get; set; }
        public bool IsEnabled => !IsPro;
        public bool ShowCheck => !IsPro;
        public string Feature { get; set; }
        public string AlsoKey { get; set; }
        public Func<bool> AlsoWhen { get; set; }

        /// <summary>
        /// Null for Pro sections and for sections with one item or none. Otherwise only enabled
        /// items count: 13 enabled with 10 checked uses the CountOf key with 13 and 10; all 13
        /// checked uses the Count key with 13. Unit picks the key suffix.
        /// </summary>
        public string Count
        {
            get
            {
                if (IsPro || Items.Count <= 1) return null;
                var enabled = Items.Where(i => i.IsEnabled).ToList();
                var on = enabled.Count(i => i.IsChecked);
                return on != enabled.Count
                    ? Loc.P("Scan.Manual.CountOf." + Unit, enabled.Count, on)
                    : Loc.P("Scan.Manual.Count." + Unit, enabled.Count);
            }
        }

        public List<CheckItem> Items
        {
            get => _items;
            set
            {
                // A null list becomes empty, so the getters never see null.
                _items = value ?? new List<CheckItem>();
                foreach (var item in _items)
                {
                    // An item's own toggle notifies the section unless the bulk setter is running.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(CheckItem.IsChecked) && !_setting)
                        {
                            Changed?.Invoke(this);
                            Raise();
                        }
                    };
                }
                Raise();
                RaisePropertyChanged(nameof(Items));
            }
        }

        public ICommand SelectFolderCommand { get; set; }
        public ICommand SelectFileCommand { get; set; }
        public bool HasPickers => SelectFolderCommand != null;

        public void Raise()
        {
            RaisePropertyChanged(nameof(IsChecked));
            RaisePropertyChanged(nameof(Count));
        }

        /// <summary>
        /// Holds one of the three unit constants above, which select the count wording.
        /// </summary>
        public string Unit { get; set; } = ItemsUnit;
    }

    public class ManualViewModel : BindableBase
    {
        public ICommand BackCommand { get; set; }
        public ICommand SelectAllCommand { get; set; }
        public ICommand GetProCommand { get; set; }
        public ICommand RestoreDefaultsCommand { get; set; }
        public ICommand ScanCommand { get; set; }

        public List<ManualSection> Sections { get; set; } = new List<ManualSection>();

        private string _notice;
        public string Notice { get => _notice; set => SetProperty(ref _notice, value); }

        /// <summary>
        /// The registry section opens with 13 items and the junk section has 3. Software has none,
        /// so its check uses its own value. The four protection sections get IsPro when pro is
        /// false, which shows them unchecked and without a checkbox.
        /// </summary>
        public static ManualViewModel CreateSample(bool pro)
        {
            var manual = new ManualViewModel();
            // Each id becomes the item's localized name; Key is left unset.
            Func<string, CheckItem> item = id => new CheckItem() { Name = Loc.T("Scan.Manual.Item." + id) };

            var registry = new ManualSection() { Name = NewUiController.CatName("registry"), Key = "registry", IsOpen = true };
            registry.Items = new[] { "ComActiveX", "UninstallEntries", "FontEntries", "SharedDlls", "FileAssociations",
                "TypeLibraries", "ExplorerMrus", "SoundEntries", "StartupItems", "PathReferences", "ProgramShortcuts",
                "HelpFiles", "AppPaths" }.Select(item).ToList();
            manual.Sections.Add(registry);

            manual.Sections.Add(new ManualSection
            {
                Name = NewUiController.CatName("junk"), Key = "junk",
                Items = new[] { "RecycleBin", "TemporaryFiles", "WindowsLogFiles" }.Select(item).ToList()
            });

            manual.Sections.Add(new ManualSection { Name = NewUiController.CatName("software"), Key = "software",
                Note = Loc.T("Scan.Manual.Note.Software") });

            foreach (var cat in new[] { "holes", "antivirus", "firewall", "spyware" })
                manual.Sections.Add(new ManualSection { Name = NewUiController.CatName(cat), Key = cat, IsPro = !pro });

            return manual;
        }
    }
}
