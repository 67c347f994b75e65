/*
 * Turns the live state of a scan, and later of a clean, into the dashboard's progress view: each
 * category row gets a state, a found count and a detail line, and the bar gets a percentage that
 * never falls. UpdateProgress has two branches. While cleaning, it marks rows by position against
 * the ordered key list that CleanKeysFor builds. While scanning, it derives each visible row's
 * state from the engine's done and running maps, the extras results and the check timings, then
 * passes those states to the progress estimator. Counts come from LiveCountOf and CountOf, which
 * read engine error groups through OldItems for the five engine categories and the extras
 * dictionary for every other category.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FennoLin.ViewModels.NewUi.Screens;
using Services.Localization;
using Services.Models;
using Services.Utils;

namespace FennoLin.ViewModels.NewUi.Live
{
	public partial class NewUiController
	{
		private ScanRepairViewModel _scan;

		private void UpdateProgress()
		{
			if (_scan == null || _scanVm == null)
				return;
			if (!_cleaning && !ScanIsCurrent)
				return;
			if (_cleaning)
			{
				// Null once fixing has completed; otherwise the engine's category text is mapped
				// by substring, so "Tracking Cookies" becomes "cookies". For non-Pro users,
				// spyware is cleaned under the quickcheck row.
				string running = _scan.IsFixingCompleted ? null : MapCategory(_scan.CurrentlyFixedCategory);
				if (running == "spyware" && !IsPro)
					running = "quickcheck";
				// An explicit _cleanActive wins. Otherwise the engine's category is lit only if it
				// is in the clean list and fix progress has started, so no row turns active before
				// its work begins.
				string active = _cleanActive ?? (_cleanKeys.Contains(running ?? "") && _scan.FixProgress > 0 ? running : null);
				var cleanRows = _scanVm.Categories ?? new List<ScanCategoryRow>();
				int finished = 0;
				HashSet<string> done;
				// A snapshot is copied under the lock, so the loop reads a stable set while
				// finished keys may still be added to _cleanDone.
				lock (_cleanDone)
					done = new HashSet<string>(_cleanDone);
				// Rows and clean keys are matched by index, and the loop stops at the shorter of
				// the two lists.
				for (int i = 0; i < cleanRows.Count && i < _cleanKeys.Count; i++)
				{
					string key = _cleanKeys[i];
					// Engine categories, and quickcheck for non-Pro users, have no per-key done
					// signal. They count as done once the engine's whole fix completes and no
					// other category is still active.
					bool isDone = done.Contains(key)
						|| ((IsOldCategory(key) || (key == "quickcheck" && !IsPro)) && _scan.IsFixingCompleted && _cleanActive == null);
					cleanRows[i].State = isDone ? "done" : key == active ? "active" : "pending";
					if (isDone)
						finished++;
				}
				// If 3 of 4 keys are done, share is 75; with no keys it is 100. The bar only rises
				// and stays at or below 99 while cleaning.
				double share = _cleanKeys.Count == 0 ? 100 : 100.0 * finished / _cleanKeys.Count;
				_scanVm.Percent = Math.Round(Math.Min(99, Math.Max(_scanVm.Percent, share)));
				string title = active != null ? CatTitle(active) : null;
				_scanVm.CurrentCategory = Loc.F("Scan.Scanning.Cleaning", title ?? "");
				_scanVm.CurrentFolder = null;
				return;
			}
			var shown = _extras;
			var vis = VisibleCats().ToList();
			// A null extras task counts as finished, so allDone then depends on the engine scan
			// alone.
			bool allDone = _scan.IsScanningCompleted && (_extrasTask == null || _extrasTask.IsCompleted);
			_scanVm.CurrentFolder = allDone ? null : FileWalk.CurrentPath;
			var cat = string.IsNullOrEmpty(_scan.EngineCategory) ? "junk" : _scan.EngineCategory == "junk" ? "junk" : _scan.EngineCategory;
			_scanVm.CurrentCategory = Loc.F("Scan.Scanning.Current", Cats.FirstOrDefault(c => c.Key == cat)?.Name ?? "");
			_scanVm.CurrentDetail = ScanMessage(cat) ?? _scan.CurrentlyScannedItem;
			int found = 0;
			var rows = _scanVm.Categories;
			int rowCount = rows?.Count ?? 0;
			// Existing rows are reused only when the count and the names match in order. Otherwise
			// new rows are built here and assigned at the end, so the bound list is replaced only
			// when the set of visible categories changes.
			bool keepRows = rows != null && rowCount == vis.Count && !rows.Where((r, i) => r.Name != vis[i].Name).Any();
			if (!keepRows)
				rows = vis.Select(c => new ScanCategoryRow { Name = c.Name, State = "pending", IsPro = c.ProOnly && !IsPro }).ToList();

			var states = new string[vis.Count];
			for (int i = 0; i < vis.Count; i++)
			{
				var c = vis[i];
				string ui;
				// An engine row is done once scanning has completed or the engine reports it done.
				// Before that it is active if it is the current category or is running, or, for
				// Cookies, while junk is running.
				if (IsOldCategory(c.Key))
				{
					ui = !_scan.IsScanningCompleted && !_scan.EngineDone.ContainsKey(c.Key)
						? (c.Key == cat || _scan.EngineRunning.ContainsKey(c.Key) || (c.Key == "cookies" && _scan.EngineRunning.ContainsKey("junk")) ? "active" : "pending")
						: "done";
				}
				else if (!shown.TryGetValue(c.Key, out var shownItems))
					ui = !_scan.IsScanningCompleted && ScanTiming.RunningSeconds(TimingKeyOf(c.Key)) == null ? "pending" : "active";
				else
					// The row is done when its work completed (a nothing-found result included) and only
					// skipped when its check gave no responses.
					ui = shownItems is NotCheckedList na && na.Reason == NotCheckedReason.NoResponse ? "skipped" : "done";
				// A row shown as done stays done through _shownDone, so it never flips back to
				// active. A done row whose watchdog abandoned it is shown as skipped instead.
				if (ui != "done" && _shownDone.Contains(c.Key))
					ui = "done";
				if (ui == "done")
					_shownDone.Add(c.Key);
				if (ui == "done" && ScanWatchdog.WasAbandoned(WatchKeyOf(c.Key)))
					ui = "skipped";
				states[i] = ScanRowOrder.ForRow(ui, c.ProOnly && !IsPro);
			}

			// Interlocked.Read gives an atomic 64-bit read of the shared counter, even in a 32-bit
			// process.
			long seenNow = Interlocked.Read(ref ScanTiming.FilesSeen);
			var visRows = new List<ScanProgress.Row>();
			// Pro-locked rows are left out of the estimate. Junk carries a file-walk fraction, and
			// Cookies and Software carry a weight of 0.5.
			for (int i = 0; i < vis.Count; i++)
			{
				if (vis[i].ProOnly && !IsPro)
					continue;
				string tk = TimingKeyOf(vis[i].Key);
				visRows.Add(new ScanProgress.Row
				{
					Key = tk,
					State = states[i],
					Elapsed = ScanTiming.RunningSeconds(tk) ?? 0,
					Fraction = tk == "junk" ? _progress.JunkFraction(seenNow) : null,
					Weight = (vis[i].Key == "cookies" || vis[i].Key == "software") ? (double?)0.5 : null
				});
			}

			double raw = _progress.Percent(visRows);
			// The bar is monotone and capped at 99 until everything has finished. For example, a
			// raw value of 97.4 against a current 98 stays at 98, and a raw 100 while extras still
			// run shows 99.
			_scanVm.Percent = Math.Round(Math.Min(allDone ? 100 : 99, Math.Max(_scanVm.Percent, raw)));
			// The first time the bar reaches 99 before everything has finished, the stopwatch
			// starts and the still-active checks are logged with their elapsed and expected
			// seconds. Because _at99 is then non-null, this runs only once.
			if (_at99 == null && !allDone && _scanVm.Percent >= 99)
			{
				_at99 = Stopwatch.StartNew();
				var stuck = visRows.Where(r => r.State == "active")
					.Select(r => r.Key + " " + Math.Round(r.Elapsed, 1) + "/" + Math.Round(_progress.Expected(r.Key), 1) + " s").ToList();
				ScanTiming.Mark("99% shown; still running: " + (stuck.Count == 0 ? "-" : string.Join(", ", stuck)) + (_scan.IsScanningCompleted ? "" : " (engine)") + (_extrasTask != null && !_extrasTask.IsCompleted ? " (extras)" : ""));
			}
			for (int i = 0; i < vis.Count; i++)
			{
				var c = vis[i];
				string rowState = states[i];
				rows[i].State = rowState;
				rows[i].IsPro = c.ProOnly && !IsPro;
				// Done rows always show a count, even 0. Active rows show one only when it is
				// above zero, and other rows show none.
				int cnt = rowState == "done" || rowState == "active" ? LiveCountOf(c.Key) : 0;
				rows[i].Count = (rowState == "done" || (rowState == "active" && cnt > 0)) ? Loc.N(cnt) : null;
				if (rowState != "active")
					rows[i].Detail = null;
				else if (c.Key == "junk" || c.Key == "cookies")
				{
					// Junk and Cookies share the file walk, so both show the files-checked total,
					// clamped from long to int.
					int files = (int)Math.Min(int.MaxValue, seenNow);
					rows[i].Detail = files > 0 ? Loc.F("Scan.Scanning.Row.FilesChecked", Loc.N(files)) : null;
				}
				else
				{
					double? el = ScanTiming.RunningSeconds(TimingKeyOf(c.Key));
					rows[i].Detail = el.HasValue ? Loc.F("Scan.Scanning.Row.Checking", Loc.N((int)el.Value)) : null;
				}
				found += rowState == "done" || rowState == "active" ? cnt : 0;
			}
			_scanVm.FoundSoFar = Loc.N(found);
			// The first active row overrides the heading and detail set earlier from the engine
			// category.
			int activeIndex = Array.IndexOf(states, "active");
			if (!allDone && activeIndex >= 0)
			{
				_scanVm.CurrentCategory = Loc.F("Scan.Scanning.Current", vis[activeIndex].Name);
				_scanVm.CurrentDetail = rows[activeIndex].Detail ?? ScanMessage(vis[activeIndex].Key);
			}
			if (!keepRows)
				_scanVm.Categories = rows;
		}

		/// <summary>
		/// During scanning, junk, cookies and registry read the engine's live counters. Afterwards,
		/// each engine category's count is cached in _finalCounts on its first read, so the shown
		/// number stays fixed from then on.
		/// </summary>
		private int LiveCountOf(string key)
		{
			if (_scan == null)
				return 0;
			if (!_scan.IsScanningCompleted)
			{
				switch (key)
				{
					case "junk": return _scan.Live.Junk;
					case "cookies": return _scan.Live.Cookies;
					case "registry": return _scan.Live.Registry;
					default: return CountOf(key);
				}
			}
			if (IsOldCategory(key))
			{
				if (!_finalCounts.TryGetValue(key, out var v))
					_finalCounts[key] = v = CountOf(key);
				return v;
			}
			return CountOf(key);
		}

		// The check whose elapsed time gates this row: the shared junk scan also supplies Cookies.
		private static string WatchKeyOf(string key) { return key == "cookies" ? "junk" : key; }

		// The category's "what this check does" line.
		public static string ScanMessage(string key)
		{
			var c = Cats.FirstOrDefault(x => x.Key == key);
			return c == null ? null : Loc.T("Scan.Scanning.Message." + c.Id);
		}

		/// <summary>
		/// An existing cleaning view model is kept. Otherwise a new one is built whose rows follow
		/// _cleanKeys in order, which UpdateProgress relies on when it matches rows by index, so
		/// _cleanKeys must be set first.
		/// </summary>
		private void EnsureCleaningVm()
		{
			if (_scanVm != null && _scanVm.IsCleaning)
				return;
			_scanVm = new ScanningViewModel
			{
				Step = 3,
				Heading = Loc.T("Scan.Scanning.CleaningHeading"),
				CanCancel = false,
				CurrentDetail = Loc.T("Scan.Scanning.CleaningDetail"),
				ShowFound = false,
				IsCleaning = true,
				PercentLabel = Loc.T("Scan.Cleaning.PercentLabel"),
				Categories = _cleanKeys.Select(k => new ScanCategoryRow { Name = CatTitle(k), State = "pending" }).ToList()
			};
		}

		/// <summary>
		/// An engine category qualifies when it has a ShouldFix item. Any other category needs a
		/// checked item that is neither manual nor optional, or, for non-Pro quickcheck, a spyware
		/// fix item, or, for drivers, a checked item in the enabled optional-drivers category.
		/// </summary>
		private List<string> CleanKeysFor(HashSet<string> on)
		{
			return CleanKeys(Cats.Select(c => c.Key), on, k => IsOldCategory(k)
				? OldItems(k).Any(i => i != null && i.ShouldFix)
				: Extra(k).Any(x => x.Checked && !x.Manual && !x.Optional)
					|| (k == "quickcheck" && !IsPro && OldItems("spyware").Any(i => i != null && i.ShouldFix))
					|| (k == "drivers" && on.Contains(OptionalDriversCat.Key) && Extra(OptionalDriversCat.Key).Any(x => x.Checked)));
		}

		// The categories a Clean resolves to, in scan-row order, with Software Updates left out (it
		// opens on the software screen, never through this dashboard). The order is scan order, the
		// same order UpdateProgress fills the bar — the category being cleaned is found by position.
		public static List<string> CleanKeys(IEnumerable<string> order, ICollection<string> on, Func<string, bool> anySelected)
		{
			// A null order yields an empty list, a null on excludes every key, and Distinct keeps
			// each key's first position.
			return (order ?? Enumerable.Empty<string>())
				.Where(k => k != "software" && on != null && on.Contains(k) && anySelected(k))
				.Distinct()
				.ToList();
		}

		/// <summary>
		/// The checks run in order and the first match wins. Anything unmatched, including null,
		/// maps to junk.
		/// </summary>
		private static string MapCategory(string c)
		{
			c = c ?? "";
			if (c.IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0)
				return "cookies";
			if (c.IndexOf("registry", StringComparison.OrdinalIgnoreCase) >= 0)
				return "registry";
			if (c.IndexOf("software", StringComparison.OrdinalIgnoreCase) >= 0)
				return "software";
			if (c.IndexOf("spyware", StringComparison.OrdinalIgnoreCase) >= 0)
				return "spyware";
			return "junk";
		}

		private static bool IsOldCategory(string key)
		{
			return key == "junk" || key == "cookies" || key == "registry" || key == "software" || key == "spyware";
		}

		private IEnumerable<IErrorItem> OldItems(string key)
		{
			if (_scan == null)
				return Enumerable.Empty<IErrorItem>();
			switch (key)
			{
				case "junk":
					// A null at any level of the nested groups is treated as empty.
					return (_scan.JunkFileErrors ?? new ObservableCollection<ErrorGroupPlus>())
						.SelectMany(p => p.Items ?? new ObservableCollection<ErrorGroup>())
						.SelectMany(g => g.Items ?? new ObservableCollection<IErrorItem>());
				case "cookies": return Flat(_scan.TrackingCookiesErrors);
				case "registry": return Flat(_scan.RegistryErrors);
				case "software": return Flat(_scan.SoftwareUpdaterErrors);
				case "spyware": return Flat(_scan.SpywareErrors);
				default: return Enumerable.Empty<IErrorItem>();
			}
		}

		private static IEnumerable<IErrorItem> Flat(IEnumerable<ErrorGroup> g)
		{
			return (g ?? new ErrorGroup[0]).SelectMany(x => x.Items ?? new ObservableCollection<IErrorItem>());
		}

		private List<ExtraItem> Extra(string key)
		{
			return _extras.TryGetValue(key, out var list) ? list : new List<ExtraItem>();
		}

		/// <summary>
		/// A file item weighs its file count, with negatives clamped to 0; any other item weighs 1.
		/// </summary>
		private static int Weight(IErrorItem i)
		{
			var f = i as FileErrorItem;
			return f == null ? 1 : (int)Math.Max(0, f.FileCount);
		}

		private static int Count(IEnumerable<IErrorItem> items)
		{
			var list = items.ToList();
			// A non-empty list counts at least 1, so a single file item with 0 files gives 1.
			return list.Count == 0 ? 0 : Math.Max(1, list.Sum(Weight));
		}

		private static long Bytes(IEnumerable<IErrorItem> items)
		{
			return items.OfType<FileErrorItem>().Sum(f => (long)f.TotalSize);
		}

		private int CountOf(string key)
		{
			// Spyware is counted only for Pro users. For non-Pro users, the same engine items are
			// counted under quickcheck, so they are never counted twice.
			if (key == "spyware")
				return IsPro ? OldItems("spyware").Count() + Extra("spyware").Count : 0;
			if (key == "quickcheck")
				return Extra("quickcheck").Count + (IsPro ? 0 : OldItems("spyware").Count());
			if (key == "software")
				return Count(OldItems(key)) + (_scan?.SoftwareUpdateScan?.WindowsWaiting ?? 0);
			if (IsOldCategory(key))
				return Count(OldItems(key));
			// Optional extras are excluded from the count.
			return Extra(key).Count(x => !x.Optional);
		}

		private bool CategoryCompleted(string key)
		{
			if (_scan == null)
				return false;
			// A category counts as reported only when it has a result that is not a
			// NotCheckedList.
			bool reported = _extras.TryGetValue(key, out var list) && !(list is NotCheckedList);
			bool softwareScanning = (_scan.ScanSettings?.SoftwareUpdates?.IsSoftwareUpdatesScanEnabled ?? false)
				&& _scan.SoftwareUpdateScan != null
				&& _scan.SoftwareUpdateScan.State == SoftwareScanState.Scanning;
			return ResultRows.CategoryCompleted(key, _engineCompleted, FileWalk.IsTimedOut("Junk Files"), softwareScanning, reported);
		}

		private int SelectedCountOf(string key)
		{
			if (key == "spyware")
				return IsPro ? OldItems("spyware").Count(i => i.ShouldFix) + Extra("spyware").Count(x => x.Checked) : 0;
			if (key == "quickcheck")
				return Extra("quickcheck").Count(x => x.Checked) + (IsPro ? 0 : OldItems("spyware").Count(i => i.ShouldFix));
			if (IsOldCategory(key) && key != "software")
			{
				var ticked = OldItems(key).Where(i => i.ShouldFix).ToList();
				// Ticked engine items are weighted as in Count, but without the minimum of 1.
				return ticked.Count == 0 ? 0 : ticked.Sum(Weight);
			}
			if (key == "drivers")
				return Extra(key).Count(x => x.Checked && !x.Optional) + WindowsUpdateDrivers().Count(x => x.Checked);
			if (key == "software")
				return SoftwareTickedRows().Count;
			return Extra(key).Count(x => x.Checked && !x.Optional);
		}
	}
}
