/*
 * Holds the anti-tracking screen: a list of browser switches and a list of Windows switches, a
 * lock switch that counts only for Pro, and a summary line of how many protections are on.
 * Changing the lock refreshes the summary and reports the new value through LockChanged, so other
 * copies of the switch can follow. CreateSample fills both lists with example switches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens {
  // One privacy switch on the anti-tracking screen.
  public class Protection : BindableBase {
    public string Key { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    // The apps it applies to ("Chrome · Edge · Firefox · Brave").
    public string Where { get; set; }
    bool _on;
    public bool On { get => _on; set => SetProperty(ref _on, value); }
  }

  public class AntiTrackViewModel : BindableBase {
    bool _lock;
    // Fired when the lock switch changes, with the new value, so other copies of it stay in step.
    public System.Action<bool> LockChanged;
    public bool LockSettings {
      get => _lock;
      set {
        // Returns early when the value didn't change, so setting the same value neither refreshes
        // the summary nor fires LockChanged; two copies that echo each other's changes therefore
        // stop after one round.
        if (!SetProperty(ref _lock, value)) return;
        RaisePropertyChanged(nameof(Summary));
        LockChanged?.Invoke(value);
      }
    }
    public bool IsFree { get; set; }
    public bool IsPro => !IsFree;
    public ICommand GetProCommand { get; set; }

    public string ChangedBack { get; set; }    // how often settings were changed back
    /// <summary>
    /// The lock counts as one more protection only for Pro. Example: 5 browser and 4 Windows
    /// switches with 8 on gives 10 in all and 9 on for Pro with the lock on; Free gives 9 and 8.
    /// </summary>
    public string Summary => Loc.P("Secure.AntiTrack.Summary",
      Browser.Count + Windows.Count + (IsFree ? 0 : 1),
      Browser.Count(p => p.On) + Windows.Count(p => p.On) + (!IsFree && LockSettings ? 1 : 0));
    public List<Protection> Browser { get; set; } = new List<Protection>();
    public List<Protection> Windows { get; set; } = new List<Protection>();
    public ICommand BackCommand { get; set; }
    public ICommand TurnAllOnCommand { get; set; }

    public static AntiTrackViewModel CreateSample(bool pro) => new AntiTrackViewModel {
      IsFree = !pro,
      ChangedBack = "Changed back 2 times this month",
      Browser = {
        new Protection { Name = "Block tracking cookies", Description = "Stops ad companies from following you from site to site", Where = "Chrome · Edge · Firefox · Brave", On = true },
        new Protection { Name = "Strict tracking prevention", Description = "Turns on the strongest built-in tracker blocking", Where = "Edge · Firefox", On = true },
        new Protection { Name = "Fingerprint protection", Description = "Makes your browser harder to identify from its settings and hardware", Where = "Firefox · Brave · Edge", On = true },
        new Protection { Name = "Tell sites not to sell your data", Description = "Sends Global Privacy Control and Do Not Track", Where = "All browsers", On = true },
        new Protection { Name = "Turn off Chrome ad topics", Description = "Chrome stops guessing your interests for advertisers", Where = "Chrome" }
      },
      Windows = {
        new Protection { Name = "Advertising ID", Description = "Apps can't use your ID to show you targeted ads", Where = "Windows", On = true },
        new Protection { Name = "Diagnostic data", Description = "Sends Microsoft only the minimum Windows requires", Where = "Windows", On = true },
        new Protection { Name = "Activity history", Description = "Windows stops recording what you open and do", Where = "Windows", On = true },
        new Protection { Name = "Tailored ads and suggestions", Description = "No ads in the Start menu, lock screen or Settings", Where = "Windows", On = true }
      }
    };
  }
}
