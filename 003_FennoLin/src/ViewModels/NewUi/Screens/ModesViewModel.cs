/*
 * The Optimize tab's data:
 *
 *   - Modes       — Game / Focus / Battery: what each does, and what runs right now
 *   - KeepRunning — apps kept running
 *   - Memory      — the memory portion of the background-apps report
 */

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Screens
{
	/// <summary>
	/// Holds the data for the Optimize screen. It has three mode cards, a list of apps to keep
	/// running, and a memory summary with one row per app. ModeCard, KeepRow and MemoryRow are
	/// per-item holders, and ModesViewModel keeps them in lists. CreateSample fills a complete
	/// instance with localized strings from Loc.T and Loc.P, and with fixed sample numbers. On
	/// ModeCard, only RightNow, On, Auto and Result raise change notifications. Every other card
	/// property is a plain auto-property, so changes to it after binding do not reach the view.
	/// None of the commands are assigned here, so they stay null until set from outside.
	/// </summary>
	public class ModeCard : BindableBase
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public string Subtitle { get; set; }

		public string Icon { get; set; }
		public string Color { get; set; }
		public string Tint { get; set; }

		public List<string> Effects { get; set; } = new List<string>();

		public string Keeps { get; set; }
		/// <summary>
		/// Only null counts as "no keeps text", so an empty string still yields true.
		/// </summary>
		public bool HasKeeps { get { return Keeps != null; } }

		public string PutsToSleep { get; set; }
		public string ManualNote { get; set; }
		public bool HasManualNote { get { return ManualNote != null; } }

		private string _rightNow;
		/// <summary>
		/// This property notifies on change, so a status set after the card is bound still shows.
		/// CreateSample relies on this when it sets the focus card's text.
		/// </summary>
		public string RightNow
		{
			get { return _rightNow; }
			set { SetProperty(ref _rightNow, value); }
		}

		public string AutoText { get; set; }
		public bool HasAuto { get { return AutoText != null; } }

		private bool _on;
		public bool On
		{
			get { return _on; }
			set { SetProperty(ref _on, value); }
		}

		private bool _auto;
		public bool Auto
		{
			get { return _auto; }
			set { SetProperty(ref _auto, value); }
		}

		private string _result;
		public string Result
		{
			get { return _result; }
			set
			{
				SetProperty(ref _result, value);
				// HasResult is computed and has no setter, so it must be raised by hand or bound
				// views keep the old value. This line raises it on every set, even when
				// SetProperty found no change.
				RaisePropertyChanged(nameof(HasResult));
			}
		}
		/// <summary>
		/// Unlike HasKeeps, this uses IsNullOrEmpty, so an empty result hides the result area.
		/// </summary>
		public bool HasResult { get { return !string.IsNullOrEmpty(_result); } }
	}

	/// <summary>
	/// A plain class with no change notifications. The KeepRunning collection reports rows being
	/// added or removed, but not edits to a row's fields.
	/// </summary>
	public class KeepRow
	{
		public string Name { get; set; }
		public string Path { get; set; }
		public string Entry { get; set; }
	}

	/// <summary>
	/// Derives from BindableBase but raises nothing, because every property is an auto-property.
	/// Values should be final before the row is shown.
	/// </summary>
	public class MemoryRow : BindableBase
	{
		public object Data { get; set; }
		public string Name { get; set; }
		public string Detail { get; set; }
		public string Memory { get; set; }
		public string Processes { get; set; }
		public string Status { get; set; }
		public bool Sleeping { get; set; }
		public bool HasExtras { get; set; }
		public string Action { get; set; }
		public bool HasAction { get { return Action != null; } }
		public bool CanKeep { get; set; }
	}

	public class ModesViewModel : BindableBase
	{
		public const string GameIcon = "M6 11 h4 M8 9 v4 M15 12 h.01 M18 10 h.01 M17.32 5 H6.68 a4 4 0 0 0 -3.978 3.59 c-.006 .052 -.01 .101 -.017 .152 C2.604 9.416 2 14.456 2 16 a3 3 0 0 0 3 3 c1 0 1.5 -.5 2 -1 l1.414 -1.414 A2 2 0 0 1 9.828 16 h4.344 a2 2 0 0 1 1.414 .586 L17 18 c.5 .5 1 1 2 1 a3 3 0 0 0 3 -3 c0 -1.545 -.604 -6.584 -.685 -7.258 -.007 -.05 -.011 -.1 -.017 -.151 A4 4 0 0 0 17.32 5 Z";
		public const string FocusIcon = "M12 3 a9 9 0 1 0 .001 0 Z M12 7 a5 5 0 1 0 .001 0 Z M12 11 a1 1 0 1 0 .001 0 Z";
		public const string BatteryIcon = "M2 7 h16 v10 H2 Z M22 11 v2 M6 11 v2 M10 11 v2";

		/// <summary>
		/// The collection initializer in CreateSample adds to this existing list instead of
		/// replacing it. Card order is significant, because the focus card is read as Modes[1].
		/// </summary>
		public List<ModeCard> Modes { get; set; } = new List<ModeCard>();
		public ObservableCollection<KeepRow> KeepRunning { get; } = new ObservableCollection<KeepRow>();

		/// <summary>
		/// Starts true and nothing in this class links it to KeepRunning.Count, so whoever adds or
		/// removes rows must keep it in step.
		/// </summary>
		private bool _keepEmpty = true;
		public bool KeepEmpty { get { return _keepEmpty; } set { SetProperty(ref _keepEmpty, value); } }

		public ICommand AddKeepCommand { get; set; }
		public ICommand RemoveKeepCommand { get; set; }
		public ICommand KeepCommand { get; set; }
		public ICommand MemoryActionCommand { get; set; }
		public ICommand OpenModeCommand { get; set; }

		public bool ShowGameReport { get; set; }
		public bool GameReportIsFree { get; set; }
		public ICommand OpenGameReportCommand { get; set; }

		private string _memoryTitle;
		public string MemoryTitle { get { return _memoryTitle; } set { SetProperty(ref _memoryTitle, value); } }

		private string _memoryUsed;
		public string MemoryUsed { get { return _memoryUsed; } set { SetProperty(ref _memoryUsed, value); } }

		private double _memoryPercent;
		public double MemoryPercent { get { return _memoryPercent; } set { SetProperty(ref _memoryPercent, value); } }

		private string _memoryKind = "green";
		public string MemoryKind { get { return _memoryKind; } set { SetProperty(ref _memoryKind, value); } }

		private List<MemoryRow> _memoryRows = new List<MemoryRow>();
		/// <summary>
		/// Replacing the whole list raises a notification, but adding to the existing list does
		/// not.
		/// </summary>
		public List<MemoryRow> MemoryRows { get { return _memoryRows; } set { SetProperty(ref _memoryRows, value); } }

		/// <summary>
		/// The apps read live for the memory table; rows arrive after the screen is shown, so the
		/// collection reports each one.
		/// </summary>
		public ObservableCollection<MemoryRow> Memory { get; } = new ObservableCollection<MemoryRow>();

		private string _memoryTotal;
		public string MemoryTotal { get { return _memoryTotal; } set { SetProperty(ref _memoryTotal, value); } }

		/// <summary>The text shown when a read found no app to list; null until then.</summary>
		private string _memoryEmpty;
		public string MemoryEmpty { get { return _memoryEmpty; } set { SetProperty(ref _memoryEmpty, value); } }

		/// <summary>True while the memory table is being read.</summary>
		private bool _memoryBusy = true;
		public bool MemoryBusy { get { return _memoryBusy; } set { SetProperty(ref _memoryBusy, value); } }

		public static ModesViewModel CreateSample(bool pro)
		{
			var m = new ModesViewModel
			{
				Modes =
				{
					new ModeCard { Key = "game", Name = Loc.T("Optimize.Modes.Game.Name"), Subtitle = Loc.T("Optimize.Modes.Game.Sub"), Color = Palette.Hex("#8B5CF6"), Tint = Palette.Hex("#F5F3FF"), Icon = GameIcon,
						Effects = { Loc.T("Optimize.Modes.Game.Effect.Sleep"), Loc.T("Optimize.Modes.Game.Effect.Updates"), Loc.T("Optimize.Modes.Game.Effect.Quiet"), Loc.T("Optimize.Modes.Game.Effect.Power") },
						PutsToSleep = Loc.T("Optimize.Modes.Game.PutsToSleep"), AutoText = Loc.T("Optimize.Modes.Game.Auto") },
					new ModeCard { Key = "focus", Name = Loc.T("Optimize.Modes.Focus.Name"), Subtitle = Loc.T("Optimize.Modes.Focus.Sub"), Color = Palette.Hex("#3B82F6"), Tint = Palette.Hex("#EFF4FF"), Icon = FocusIcon,
						Effects = { Loc.T("Optimize.Modes.Focus.Effect.Sleep"), Loc.T("Optimize.Modes.Focus.Effect.Sync"), Loc.T("Optimize.Modes.Focus.Effect.Updates"), Loc.T("Optimize.Modes.Focus.Effect.Store") },
						Keeps = Loc.T("Optimize.Modes.Focus.Keeps"), PutsToSleep = Loc.T("Optimize.Modes.Focus.PutsToSleep"), ManualNote = Loc.T("Optimize.Modes.Focus.Manual") },
					new ModeCard { Key = "battery", Name = Loc.T("Optimize.Modes.Battery.Name"), Subtitle = Loc.T("Optimize.Modes.Battery.Sub"), Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5"), Icon = BatteryIcon,
						Effects = { Loc.T("Optimize.Modes.Battery.Effect.Sleep"), Loc.T("Optimize.Modes.Battery.Effect.Brightness"), Loc.T("Optimize.Modes.Battery.Effect.Power"), Loc.T("Optimize.Modes.Battery.Effect.Pause") },
						PutsToSleep = Loc.T("Optimize.Modes.Battery.PutsToSleep"), AutoText = Loc.T("Optimize.Modes.Battery.Auto") }
				},
				MemoryTitle = "62% of 16 GB in use",
				MemoryUsed = "9.9 GB",
				MemoryPercent = 62,
				MemoryKind = "green"
			};

			// One localized status string is looked up once and shared by all four rows.
			var running = Loc.T("Optimize.BgApps.Status.Running");
			// Only the second and third rows set Action, so only they report HasAction.
			m.MemoryRows = new List<MemoryRow>
			{
				new MemoryRow { Name = "Claude Code", Detail = Loc.P("Tools.BgApps.WindowsOpen", 3), Memory = "1.2 GB", Processes = "30", Status = running },
				new MemoryRow { Name = "Skype", Detail = Loc.P("Tools.BgApps.LeftoverCopies", 5), Memory = "612 MB", Processes = "6", Status = running,
					HasExtras = true, Action = Loc.T("Optimize.BgApps.Action.CloseExtras"), CanKeep = true },
				new MemoryRow { Name = "Microsoft Teams", Detail = Loc.T("Engine.BgApps.Background"), Memory = "402 MB", Processes = "9", Status = running,
					Action = Loc.T("Optimize.BgApps.Action.Sleep"), CanKeep = true },
				new MemoryRow { Name = "Opera", Detail = Loc.T("Tools.Modes.Row.Browser"), Memory = "1.8 GB", Processes = "21", Status = running }
			};

			// Set after construction and relies on index 1 being the focus card. A different card
			// order would attach this text to the wrong mode.
			m.Modes[1].RightNow = "Right now: Discord, OneDrive, Steam (3 apps)";
			return m;
		}
	}
}
