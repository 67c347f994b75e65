/*
 * The My PC tab's data.
 */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.TrustRating;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Screens
{
	/// <summary>
	/// Holds the data for the My PC screen and the startup-list tabs. PcCard describes one hardware
	/// card that shows either a gauge, when BigValue is set, or a headline with lines, plus an
	/// optional fix area. MyPcViewModel keeps the cards in one list and exposes them as two rows,
	/// where the first three cards go to Row1 and the rest to Row2. For that reason, the order in
	/// which CreateSample adds cards decides where each card appears. TabInfo, OptimizeTab and
	/// StartupRow describe startup tabs and their rows. StartupRow turns a trust value into display
	/// text, and OptimizeTab sizes its columns by whether a second info column exists.
	/// </summary>
	public class FixButton
	{
		public string Text { get; set; }
		public ICommand Command { get; set; }
		public bool Ghost { get; set; }
	}

	public class PcCard
	{
		public string Id { get; set; }

		public string Title  { get; set; }
		public string Icon   { get; set; }

		public string Color { get; set; }
		public string Tint  { get; set; }

		public string BigValue { get; set; }
		public string BigUnit  { get; set; }
		public double Percent  { get; set; }

		public string BarColor { get; set; }
		/// <summary>
		/// Falls back to Color only when BarColor is null; an empty BarColor is kept as is.
		/// </summary>
		public string Bar   { get { return BarColor ?? Color; } }
		public string Used  { get; set; }
		public string Free  { get; set; }

		// One of the cards - "NVIDIA GeForce GTX 1650 Ti"
		public string Headline     { get; set; }
		public string HeadlineTail { get; set; }
		public List<string> Lines { get; set; } = new List<string>();

		public List<FixButton> Buttons { get; set; } = new List<FixButton>();

		/// <summary>
		/// In the sample, processor, memory and storage set BigValue and show gauges, while OS,
		/// graphics and network use Headline instead.
		/// </summary>
		public bool IsGauge { get { return !string.IsNullOrEmpty(BigValue); } }

		public string Level { get; set; }
		public string Pill  { get; set; }

		public string FixBold { get; set; }
		public string FixText { get; set; }

		/// <summary>
		/// Adds a trailing space so the bold part and FixText join. For example, "Low" becomes "Low
		/// ".
		/// </summary>
		public string FixLead { get { return string.IsNullOrEmpty(FixBold) ? "" : FixBold + " "; } }

		/// <summary>
		/// A single button is enough to show the fix area, even with no text.
		/// </summary>
		public bool HasFix { get { return !string.IsNullOrEmpty(FixText) || !string.IsNullOrEmpty(FixBold) || Buttons.Count > 0; } }
	}

	public class PcSpec
	{
		public string Label { get; set; }
		public string Value { get; set; }
	}

	public class MyPcViewModel : BindableBase
	{
		public const string CardProcessor = "processor";
		public const string CardMemory    = "memory";
		public const string CardStorage   = "storage";
		public const string CardOs        = "os";
		public const string CardGraphics  = "graphics";
		public const string CardNetwork   = "network";

		/// <summary>The first three cards</summary>
		public List<PcCard> Row1 { get { return Cards.GetRange(0, Math.Min(3, Cards.Count)); } }

		/// <summary>
		/// Builds a new list on each read and raises no notification, so Cards should be complete
		/// before binding. With six cards it returns indexes 3 to 5, and with three or fewer it
		/// returns an empty list.
		/// </summary>
		public List<PcCard> Row2 { get { return Cards.Count <= 3 ? new List<PcCard>() : Cards.GetRange(3, Cards.Count - 3); } }

		public List<PcCard> Health { get; set; } = new List<PcCard>();
		public List<PcCard> Cards  { get; set; } = new List<PcCard>();
		public List<PcSpec> Specs  { get; set; } = new List<PcSpec>();

		public ICommand BackCommand { get; set; }
		public ICommand CopyCommand { get; set; }

		public string VerdictBold { get; set; }
		public string VerdictRest { get; set; }
		public bool   VerdictGood { get; set; }

		/// <summary>
		/// Cards are added in the order processor, memory, storage, OS, graphics, network. That
		/// order puts the three gauge cards in Row1.
		/// </summary>
		public static MyPcViewModel CreateSample(bool pro)
		{
			var m = new MyPcViewModel();

			// BigValue and Percent carry the same figure as text and as a number, and the two are
			// kept in step only by hand.
			m.Cards.Add(new PcCard { Id = CardProcessor, Title = Loc.T("Tuneup.MyPc.Card.Processor"), BigUnit = Loc.T("Tuneup.MyPc.Cpu.UnitUsage"), Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF"), BigValue = "8.2", Percent = 8.2,
				Icon = "M5 5 h14 v14 H5 Z M9 9 h6 v6 H9 Z M9 1 v4 M15 1 v4 M9 19 v4 M15 19 v4 M1 9 h4 M1 15 h4 M19 9 h4 M19 15 h4",
				Lines = { "Intel Core i7-10750H @ 2.60GHz", Loc.F("Tuneup.MyPc.Cpu.Cores", 6, 12, 2592) } });
			// Used plus Free gives 24.6 + 7.4 = 32 GB, which matches the total shown in Lines.
			m.Cards.Add(new PcCard { Id = CardMemory, Title = Loc.T("Tuneup.MyPc.Card.Memory"), BigUnit = Loc.T("Tuneup.MyPc.UnitUsed"), Color = Palette.Hex("#8B5CF6"), Tint = Palette.Hex("#F5F3FF"), BigValue = "76.9", Percent = 76.9, Used = "24.6 GB", Free = "7.4 GB",
				Icon = "M2 7 h20 v10 H2 Z M6 11 h.01 M10 11 h.01 M6 17 v3 M18 17 v3",
				Lines = { Loc.F("Tuneup.MyPc.Mem.Total", "32 GB") } });

			// Used plus Free gives 306 + 647 = 953 GB, which matches the capacity in the line
			// below.
			m.Cards.Add(new PcCard { Id = CardStorage, Title = Loc.T("Tuneup.MyPc.Card.Storage"), BigUnit = Loc.T("Tuneup.MyPc.UnitUsed"), Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5"), BigValue = "32.1", Percent = 32.1, Used = "306 GB", Free = "647 GB",
				 Icon = "M12 2 L21 7 v10 l-9 5 l-9 -5 V7 Z", Lines = { "PC611 NVMe SK hynix 1TB (953 GB)" } });
			m.Cards.Add(new PcCard { Id = CardOs, Title = Loc.T("Tuneup.MyPc.Card.Os"), Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF"), Headline = "Windows 10 Home 64-bit",
				Icon = "M2 3 h20 v14 H2 Z M8 21 h8 M12 17 v4", Lines = { Loc.F("Tuneup.MyPc.Os.Version", "10.0.19045") } });

			m.Cards.Add(new PcCard { Id = CardGraphics, Title = Loc.T("Tuneup.MyPc.Card.Graphics"), Color = Palette.Hex("#F59E0B"), Tint = Palette.Hex("#FEF9E7"), Headline = "NVIDIA GeForce GTX 1650 Ti",
				Icon = "M2 3 h20 v14 H2 Z M8 21 h8 M12 17 v4", Lines = { Loc.F("Tuneup.MyPc.Gpu.Vram", "3 GB"), "Intel UHD Graphics (1 GB)" } });
			m.Cards.Add(new PcCard { Id = CardNetwork, Title = Loc.T("Tuneup.MyPc.Card.Network"), Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5"), Headline = Loc.P("Tuneup.MyPc.Net.Adapters", 5),
				Icon = "M5 12.55 a11 11 0 0 1 14.08 0 M1.42 9 a16 16 0 0 1 21.16 0 M8.53 16.11 a6 6 0 0 1 6.95 0 M12 20 h.01",
				Lines = { Loc.T("Tuneup.MyPc.Net.WifiConnected"), Loc.T("Tuneup.MyPc.Net.EthernetDisconnected") } });

			// The same localized text is used as the value for all six spec labels.
			var unknown = Loc.T("Tuneup.MyPc.Unknown");
			foreach (var k in new[] { "Tuneup.MyPc.Spec.Motherboard", "Tuneup.MyPc.Spec.Bios", "Tuneup.MyPc.Spec.Audio", "Tuneup.MyPc.Spec.Peripherals", "Tuneup.MyPc.Spec.Optical", "Tuneup.MyPc.Spec.Display" })
				m.Specs.Add(new PcSpec { Label = Loc.T(k), Value = unknown });

			return m;
		}
	}

	/// <summary>
	/// One tab: a name, and a number in brackets after it - (8)
	/// </summary>
	public class TabInfo : BindableBase
	{
		private string _name;
		private string _count;
		private bool _active;

		public string Name { get { return _name; } set { SetProperty(ref _name, value); } }
		public string Count { get { return _count; } set { SetProperty(ref _count, value); } }
		public bool IsActive { get { return _active; } set { SetProperty(ref _active, value); } }
	}

	/// <summary>
	/// One row in any Optimize list.
	/// </summary>
	public class StartupRow : BindableBase
	{
		public object Data { get; set; }
		public string Name { get; set; }
		public string Detail { get; set; }
		public string LastUsed { get; set; }
		public bool IsStale { get; set; }
		public DateTime? LastUsedAt { get; set; }
		public string LastUsedTip { get; set; }

		private bool _enabled = true;
		public bool Enabled { get { return _enabled; } set { SetProperty(ref _enabled, value); } }

		public bool Quiet { get; set; }
		/// <summary>
		/// Quiet is true while Enabled changes, so anything handling that change notification can
		/// tell this call apart from a normal set. The finally block resets Quiet even if a handler
		/// throws.
		/// </summary>
		public void SetEnabledQuietly(bool value)
		{
			Quiet = true;
			try { Enabled = value; }
			finally { Quiet = false; }
		}

		public bool CanToggle { get; set; } = true;

		public bool ShowSwitch { get; set; } = true;

		public string Info { get; set; }

		public string Trust { get; set; }
		/// <summary>
		/// An explicit TrustLabel always wins. Otherwise three known values map to localized words,
		/// and any other value, null included, goes to TrustDisplay.LabelText.
		/// </summary>
		public string TrustText { get { return TrustLabel ?? TrustWord; } }
		private string TrustWord
		{
			get
			{
				switch (Trust) {
					case "Safe": return Loc.T("Optimize.Startup.Trust.Safe");
					case "Suspicious": return Loc.T("Optimize.Startup.Trust.Suspicious");
					case "Unknown": return Loc.T("Optimize.Startup.Trust.Unknown");
					default: return TrustDisplay.LabelText(Trust);
				}
			}
		}

		public string TrustLabel { get; set; }

		public string AddonTrust { get; set; }
		/// <summary>
		/// Builds a temporary row holding only AddonTrust so it can reuse the same mapping. That row's
		/// TrustLabel is null, so the result always comes from TrustWord.
		/// </summary>
		public string AddonTrustText { get { return AddonTrust == null ? null : new StartupRow { Trust = AddonTrust }.TrustText; } }

		public bool IsMissing { get; set; }

		public bool CanRemove { get; set; } = true;
		public bool IsGroup { get; set; }

		public bool IsGroupEmpty { get; set; }
		public int GroupOrder { get; set; }
		public string ToggleNote { get; set; }
	}

	/// <summary>
	/// Adds the tab's key, its full row list and a removal callback that is supplied from outside.
	/// </summary>
	public class OptimizeTab : TabInfo
	{
		public string Key { get; set; }
		public List<StartupRow> AllRows { get; set; }
		public Action<StartupRow> Remove { get; set; }

		public string Info2Header { get; set; }

		/// <summary>
		/// Both defaults are localized when the tab is constructed and stored as plain strings.
		/// </summary>
		public string[] SortOptions { get; set; } = WindowsSort();
		public string NameHeader { get; set; } = Loc.T("Optimize.Startup.Col.Program");

		private string _infoHeader = Loc.T("Optimize.Startup.Col.LastUsed");
		public string InfoHeader { get { return _infoHeader; } set { SetProperty(ref _infoHeader, value); } }
		public string Note { get; set; }
		public string StatusHeader { get; set; } = Loc.T("Optimize.Startup.Col.Status");
		public string EmptyText { get; set; } = Loc.T("Optimize.Startup.Empty");

		/// <summary>
		/// Any key outside these five counts as a browser tab, including a null key.
		/// </summary>
		public bool IsBrowser { get { return Key != "windows" && Key != "services" && Key != "tasks" && Key != "shell" && Key != "office"; } }

		internal static string[] WindowsSort() { return new[] { Loc.T("Optimize.Startup.Sort.LastUsed"), Loc.T("Optimize.Startup.Sort.Name"), Loc.T("Optimize.Startup.Sort.Status") }; }
		/// <summary>
		/// Both layouts add up to the same width: 450 + 118 + 0 = 568 without a second info column,
		/// and 360 + 100 + 108 = 568 with one.
		/// </summary>
		public GridLength NameWidth { get { return new GridLength(Info2Header == null ? 450 : 360); } }
		public GridLength InfoWidth { get { return new GridLength(Info2Header == null ? 118 : 100); } }
		public GridLength Info2Width { get { return new GridLength(Info2Header == null ? 0 : 108); } }

		public string Alert { get; set; }

		public bool Grouped { get; set; }
	}
}
