/*
 * Backs the Apps left open card. BgAppRow is one observable row whose status, button caption and
 * no-action note follow its Sleeping, HasExtras and InUseCopies flags. BgAppsViewModel holds the
 * rows, the totals and the auto-sleep switch. Each fresh probe goes through ApplyRows, which
 * either replaces the list or updates the rows already shown in place and appends new ones.
 * RemoveApp drops a single row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens {
  // One row of the Apps left open card: an app still running in the background,
  // with its memory and CPU now and a button to act on it.
  public class BgAppRow : BindableBase {
    public object Data { get; set; }  // the live rows, for the Close, Sleep and Wake commands
    string _name, _detail, _memory, _cpu;
    bool _sleeping, _hasExtras, _inUse;
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Detail { get => _detail; set => SetProperty(ref _detail, value); }
    public string Memory { get => _memory; set => SetProperty(ref _memory, value); }
    public string Cpu { get => _cpu; set => SetProperty(ref _cpu, value); }
    public bool Sleeping {
      get => _sleeping;
      // The captions and what the button does both follow this flag.
      set { if (SetProperty(ref _sleeping, value)) { RaisePropertyChanged(nameof(Status)); RaisePropertyChanged(nameof(Action)); } }
    }
    /// <summary>
    /// HasExtras decides the button caption ahead of Sleeping, so only Action needs raising.
    /// </summary>
    public bool HasExtras { get => _hasExtras; set { if (SetProperty(ref _hasExtras, value)) RaisePropertyChanged(nameof(Action)); } }
    // A copy of this app is in use, so the row offers no action and says why.
    public bool InUseCopies { get => _inUse; set { if (SetProperty(ref _inUse, value)) { RaisePropertyChanged(nameof(ShowAction)); RaisePropertyChanged(nameof(NoActionReason)); } } }

    // Takes a fresh reading into a row that's already on screen: every value of the new row.
    public void UpdateFrom(BgAppRow r) {
      // Each setter raises only for a value that changed, so an identical reading redraws nothing;
      // Data is swapped too, so the commands act on the newest live rows.
      Data = r.Data;
      Name = r.Name; Detail = r.Detail; Memory = r.Memory; Cpu = r.Cpu;
      Sleeping = r.Sleeping; HasExtras = r.HasExtras; InUseCopies = r.InUseCopies;
    }
    // No action for it: the note says why, so the missing button doesn't look forgotten.
    public bool ShowAction => !InUseCopies;
    public string NoActionReason => InUseCopies ? Loc.T("Optimize.BgApps.NoSleep.InUse") : null;
    // Status up front, then the action.
    public string Status => Loc.T(Sleeping ? "Optimize.BgApps.Status.Sleeping" : "Optimize.BgApps.Status.Running");
    /// <summary>
    /// Example: a sleeping row with extra copies offers Close extras, not Wake; without extras it
    /// offers Wake, and a running one Sleep.
    /// </summary>
    public string Action => Loc.T(HasExtras ? "Optimize.BgApps.Action.CloseExtras"
      : Sleeping ? "Optimize.BgApps.Action.Wake" : "Optimize.BgApps.Action.Sleep");
  }

  public class BgAppsViewModel : BindableBase {
    bool _autoSleep;
    // Fired when the switch changes, so it writes into the config.
    public Action<bool> AutoSleepChanged;

    public bool AutoSleep {
      get => _autoSleep;
      // Fires only on a real change, so setting the value it already has writes nothing to the
      // config.
      set { if (SetProperty(ref _autoSleep, value)) AutoSleepChanged?.Invoke(value); }
    }
    /// <summary>
    /// Always true, so the Pro line depends on IsPro alone.
    /// </summary>
    public bool ShowAutoSleep => true;
    // The auto-sleep line for Pro.
    public bool ShowAutoSleepPro => ShowAutoSleep && IsPro;
    public bool IsFree { get; set; }
    public bool IsPro => !IsFree;
    public ICommand GetProCommand { get; set; }

    string _appCount, _memoryUsed, _extraCopies;
    bool _isLoading;
    public string AppCount { get => _appCount; set => SetProperty(ref _appCount, value); }
    public string MemoryUsed { get => _memoryUsed; set => SetProperty(ref _memoryUsed, value); }
    public string ExtraCopies { get => _extraCopies; set => SetProperty(ref _extraCopies, value); }
    public bool ShowExtraCopies { get => _showExtra; set => SetProperty(ref _showExtra, value); }
    // True until the first probe lands: an empty list looks broken rather than busy.
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    // Drops one row from the card and updates the count.
    public void RemoveApp(BgAppRow r) {
      // A null row, or one not on the card, is ignored.
      if (r == null || !Apps.Contains(r)) return;
      // A new list, so the card is handed a different collection when the change is raised.
      Apps = new List<BgAppRow>(Apps.Where(x => !ReferenceEquals(x, r)));
      AppCount = Apps.Count.ToString();
      RaisePropertyChanged(nameof(Apps));
      RaisePropertyChanged(nameof(AppCount));
    }

    // Pushes a fresh probe into the card. With keepOrder, rows already on screen are updated in
    // place, matched by the app's executable (or name), so they don't move; the rest are
    // appended in the probe's order.
    public void ApplyRows(List<BgAppRow> fresh, bool keepOrder) {
      // The first reading, or one asked for on its own: the probe's order is the one to show.
      if (!keepOrder || Apps.Count == 0) { Apps = fresh; RaisePropertyChanged(nameof(Apps)); return; }
      // Rows match by the app's executable path, else by name, else by the empty string, ignoring
      // case.
      Func<BgAppRow, string> keyOf = r => (r.Data as Services.BackgroundApps.BackgroundApp)?.ExePath ?? r.Name ?? "";
      var byKey = new Dictionary<string, BgAppRow>(StringComparer.OrdinalIgnoreCase);
      // Only the first fresh row for a key is used for matching.
      foreach (var r in fresh) { var k = keyOf(r); if (!byKey.ContainsKey(k)) byKey[k] = r; }
      var kept = new List<BgAppRow>();
      // Rows already on screen that are in the probe take its values and keep their order; each
      // match leaves the map, so what remains are apps new to the card.
      foreach (var x in Apps) if (byKey.TryGetValue(keyOf(x), out var you)) {
        x.UpdateFrom(you); kept.Add(x); byKey.Remove(keyOf(x));
      }
      var added = fresh.Where(r => byKey.ContainsKey(keyOf(r))).ToList();
      // The list is replaced only when a row went away or one was added. Example: A, B, C on
      // screen and a probe of C, D, A give A, C, D, and B drops out. A probe with the same apps
      // only updates rows in place.
      if (kept.Count != Apps.Count || added.Count > 0) {
        Apps = kept.Concat(added).ToList(); RaisePropertyChanged(nameof(Apps));
      }
    }
    // Closes the extra copies of apps.
    public ICommand CloseAllExtrasCommand { get; set; }
    // What a row's button does, by what it says: Sleep, Wake or Close all extras.
    public ICommand ActionCommand { get; set; }

    public List<BgAppRow> Apps { get; set; } = new List<BgAppRow>();

    bool _showExtra = true;  // the demo extra-copies line; the live probe decides for real

    public static BgAppsViewModel CreateSample(bool pro) => new BgAppsViewModel {
      IsFree = !pro,
      AppCount = "14",
      MemoryUsed = "3.1 GB",
      ExtraCopies = "2",
      Apps = {
        new BgAppRow { Name = "Skype", Detail = Loc.P("Tools.BgApps.LeftoverCopies", 5) + " · last used 9 days ago", Memory = "612 MB", Cpu = "0.0%", HasExtras = true },
        new BgAppRow { Name = "Claude Code", Detail = Loc.P("Tools.BgApps.WindowsOpen", 3) + " · in use now", Memory = "1.2 GB", Cpu = "2.1%", InUseCopies = true },
        new BgAppRow { Name = "Adobe Creative Cloud", Detail = Loc.P("Tools.BgApps.LeftoverCopies", 3) + " · last used 8 months ago", Memory = "488 MB", Cpu = "0.0%", HasExtras = true },
        new BgAppRow { Name = "Microsoft Teams", Detail = "Last used 3 months ago", Memory = "402 MB", Cpu = "0.3%" },
        new BgAppRow { Name = "Steam", Detail = "Last used 12 days ago", Memory = "310 MB", Cpu = "0.2%", Sleeping = true },
        new BgAppRow { Name = "Spotify", Detail = "In use now", Memory = "287 MB", Cpu = "0.8%" },
        new BgAppRow { Name = "Zoom Workplace", Detail = "Last used 5 days ago", Memory = "198 MB", Cpu = "0.1%", Sleeping = true }
      }
    };
  }
}
