/*
 * Lays out bloatware findings as cards under group headings, each group with an optional
 * three-state Select all box. Build sorts the keyed rows into fixed groups, unticks every row and
 * calls Watch, which makes each row's tick refresh the group's Select all state. While Select all
 * itself is ticking rows, those refreshes are held back, and one is raised at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens {
  // One bloatware program, one card.
  public class BloatRow : BindableBase {
    public object Data { get; set; }  // points back to the findings entry for the wipe
    bool _isChecked;
    public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
    public string Name { get; set; }
    string _detail, _size;
    public string Detail { get => _detail; set => SetProperty(ref _detail, value); }
    public string Source { get; set; }    // bundled in, or the maker's Start menu
    public string LastUsed { get; set; }  // "Last used" line, when we can tell
    public string Size { get => _size; set => SetProperty(ref _size, value); }
    // "Looks safe to remove" or "Your call".
    public bool SafeToRemove { get; set; }
    public string Verdict => Loc.T(SafeToRemove ? "Tuneup.Bloatware.Verdict.Safe" : "Tuneup.Bloatware.Verdict.YourCall");
  }

  // A group of cards under a heading. "Select all" appears for trial software and built-in
  // apps, and not under the maker's own.
  public class BloatGroup : BindableBase {
    public string Key { get; set; }
    public string Name { get; set; }
    public bool CanSelectAll { get; set; }
    public List<BloatRow> Rows { get; set; } = new List<BloatRow>();
    // All on, none on, or some: ticking "Select all" turns everything on and back off again.
    public bool? SelectAll {
      get {
        var on = Rows.Count(r => r.IsChecked);
        // Example: 3 rows with 2 ticked give null, shown as mixed; none ticked gives false, all
        // three give true. An empty group reads false.
        return on == 0 ? (bool?)false : on == Rows.Count ? (bool?)true : null;
      }
      set {
        // Has no effect in the maker's group.
        if (!CanSelectAll) return;
        _setting = true;
        // A mixed value turns every row off.
        try { foreach (var r in Rows) r.IsChecked = value ?? false; }
        finally { _setting = false; }
        RaisePropertyChanged(nameof(SelectAll));
      }
    }

    /// <summary>
    /// True while the setter changes rows, so each row's change doesn't raise SelectAll again.
    /// </summary>
    bool _setting;
    /// <summary>
    /// Adds a handler to each row every time it is called; Build calls it once, and rows added to
    /// Rows later aren't watched.
    /// </summary>
    public void Watch() {
      foreach (var r in Rows)
        r.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(BloatRow.IsChecked) && !_setting) RaisePropertyChanged(nameof(SelectAll)); };
    }

    // Builds the groups from the findings: trial software first, Windows apps second,
    // the maker's own last.
    public static List<BloatGroup> Build(IEnumerable<KeyValuePair<string, BloatRow>> rows) {
      var list = rows.ToList();
      var groups = new List<BloatGroup>();
      // Keys outside these three are dropped, and this array's order is the order on screen.
      foreach (var key in new[] { "trials", "windows", "maker" }) {
        var grp = list.Where(x => x.Key == key).Select(x => x.Value).ToList();
        if (grp.Count == 0) continue;
        foreach (var r in grp) r.IsChecked = false;  // every row starts unticked
        var g = new BloatGroup {
          Key = key, Rows = grp, CanSelectAll = key != "maker",
          Name = Loc.T(key == "trials" ? "Tuneup.Bloatware.Group.Trials"
            : key == "windows" ? "Tuneup.Bloatware.Group.Windows" : "Tuneup.Bloatware.Group.Maker")
        };
        g.Watch();
        groups.Add(g);
      }
      return groups;
    }
  }
}
