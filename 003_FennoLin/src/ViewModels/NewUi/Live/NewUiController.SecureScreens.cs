/*
 * Builds the view models for the app's tool, protection, blocker, ransomware, notification, camera
 * and account screens, and wires their commands to the protection services. Each Build method
 * loads a view model, attaches shared commands such as BackCommand and Upgrade, and sets up
 * handlers that save settings and then call Refresh. Slow lookups run on background tasks and push
 * their results back through Run. Counts kept in fields (_programCount, _bloatCount, _myPcAlerts)
 * and the cached secure summary let a rebuilt screen show the last known values straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using FennoLin.ViewModels;
using FennoLin.ViewModels.NewUi;
using FennoLin.ViewModels.NewUi.Screens;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Live
{
	public partial class NewUiController : BindableBase
	{
		void CheckDefinitionsQuietly()
		{
			// Resolves the update service from the Autofac container behind the service locator
			// and runs its check synchronously; the result is discarded and any failure is only
			// logged.
			try { ServiceLocator.Current.GetInstance<IContainer>().Resolve<Services.Interfaces.IDatabaseUpdateService>().UpdatesAvailableSync(); }
			catch (Exception ex) { Log("[PC Status] definitions check", ex); }
		}

		void FixStatus(Services.Utils.ProtectionStatus.Fix fix)
		{
			// The status panel is closed before any fix starts, so the refresh that follows
			// updates the main view rather than the open panel.
			Frame.IsStatusOpen = false;
			switch (fix)
			{
				case Services.Utils.ProtectionStatus.Fix.EnableProtection:
					// The inner catch keeps the task from faulting, so the continuation queues
					// RefreshStatus through Run whether or not turning protection on succeeded.
					System.Threading.Tasks.Task.Run(() => { try { Services.Blocker.BlockerStatus.TurnOn(); } catch (Exception ex) { Log("[PC Status] turn on", ex); } })
						.ContinueWith(_ => Run(RefreshStatus));
					break;
				case Services.Utils.ProtectionStatus.Fix.UpdateDefinitions:
					RunDefinitionsUpdate("Update definitions", true, RefreshStatus);
					break;
				case Services.Utils.ProtectionStatus.Fix.Activate:
					// Re-queries the registration status on a worker thread; the screen is
					// refreshed afterwards in the same way as for EnableProtection.
					System.Threading.Tasks.Task.Run(() => { try { new Services.SubscriptionUtils().getRegistrationStatus("", true); } catch (Exception ex) { Log("[PC Status] license", ex); } })
						.ContinueWith(_ => Run(RefreshStatus));
					break;
				case Services.Utils.ProtectionStatus.Fix.Protect:
					Upgrade();
					break;
			}
		}

		// The Tools & Optimizations screen, with each card's status line.
		object BuildTuneup()
		{
			// Each card starts from the sample model; the blocks below only fill the status line
			// of cards that are present, and a missing key is skipped.
			var vm = TuneupViewModel.CreateSample(IsPro);
			vm.OpenCommand = OpenCommand;

			var diskTile = vm.AllTiles.FirstOrDefault(t => t.Key == "diskhealth");
			// Any failure while reading disk health is swallowed, so the card keeps the sample's
			// status. StatusGood is set only when a status string came back and no warning was
			// raised.
			if (diskTile != null && Services.FeatureFlags.IsOn("diskhealth"))
			{
				try
				{
					diskTile.Status = Services.Utils.TuneupStatus.Disk(
						new Services.DiskHealth.DiskHealthMonitor().Load().Verdicts.Values, out bool warn);
					diskTile.StatusWarn = warn;
					diskTile.StatusGood = diskTile.Status != null && !warn;
				}
				catch (Exception) { }
			}
			var repair = vm.AllTiles.FirstOrDefault(t => t.Key == "repair");
			if (repair != null)
				repair.Status = Services.Utils.TuneupStatus.Repair(Services.Utils.TuneupStatus.RepairLastUtc(), DateTime.UtcNow);
			var dupTile = vm.AllTiles.FirstOrDefault(t => t.Key == "dupfinder");
			if (dupTile != null)
				dupTile.Status = Services.Utils.TuneupStatus.Duplicates(
					Services.Utils.TuneupStatus.DuplicatesLast(), FormatBytes);

			var uninst = vm.AllTiles.FirstOrDefault(t => t.Key == "uninstaller");
			if (uninst != null)
			{
				// A count of 0 means no count is known yet, so the card keeps its default text
				// until the background count arrives. The recount runs on every build, but it only
				// rewrites the card when it gets a positive count that differs from the cached
				// one.
				if (_programCount > 0)
					uninst.Status = Services.Utils.TuneupStatus.Programs(_programCount);
				System.Threading.Tasks.Task.Run(() =>
				{
					try
					{
						int n = Services.Startup.ProgramAssurance.InstalledProgramCount();
						if (n > 0 && n != _programCount)
							Run(() => { _programCount = n; uninst.Status = Services.Utils.TuneupStatus.Programs(n); });
					}
					catch (Exception ex) { Log("[Uninstaller status]", ex); }
				});
			}
			var bloat = vm.AllTiles.FirstOrDefault(t => t.Key == "bloatware");
			if (bloat != null)
			{
				bloat.Status = Services.Utils.TuneupStatus.Bloatware(_bloatCount, out bool good);
				bloat.StatusGood = good;
				// The stray-app sweep runs only while no count is cached; once _bloatCount is set,
				// later builds reuse it without sweeping again.
				if (!_bloatCount.HasValue)
					RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
					{
						try
						{
							int n = new Services.Utils.LegacyAppSweep()
								.FindStray(Services.Filters.ProgramSoftwareFilter.GetAppToolsKeyWords())
								.Count(s => s.IsInstalled);
							// The count is cached and the card updated inside Run. For example, 3
							// stray installed apps gives Bloatware(3, out g2), and g2 sets
							// StatusGood.
							Run(() => { _bloatCount = n; bloat.Status = Services.Utils.TuneupStatus.Bloatware(n, out bool g2); bloat.StatusGood = g2; });
						}
						catch (Exception ex) { Log("[Bloatware status]", ex); }
					});
			}
			var mypc = vm.AllTiles.FirstOrDefault(t => t.Key == "mypc");
			if (mypc != null)
			{
				// MyPc derives the tone through its ref argument. Good and Warn map to the two
				// flags, and any other tone leaves both false.
				var tone = default(Services.Utils.SecureStatus.Tone);
				mypc.Status = Services.Utils.TuneupStatus.MyPc(_myPcAlerts, ref tone);
				mypc.StatusGood = tone == Services.Utils.SecureStatus.Tone.Good;
				mypc.StatusWarn = tone == Services.Utils.SecureStatus.Tone.Warn;
				// _myPcWarming stops a second evaluation from starting while one is still pending,
				// for example when the screen is rebuilt before the first result comes back.
				if (!_myPcAlerts.HasValue && !_myPcWarming)
				{
					_myPcWarming = true;
					RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
					{
						try
						{
							// The alert count is the exposure evaluation's Alerts plus the value
							// of FlaggedHealthSignals().
							int n = Services.Credentials.ExposureStatus.Evaluate(Credentials_Exposure()).Alerts + FlaggedHealthSignals();
							Run(() => { _myPcAlerts = n; var t2 = default(Services.Utils.SecureStatus.Tone); mypc.Status = Services.Utils.TuneupStatus.MyPc(n, ref t2); mypc.StatusGood = t2 == Services.Utils.SecureStatus.Tone.Good; mypc.StatusWarn = t2 == Services.Utils.SecureStatus.Tone.Warn; });
						}
						catch (Exception ex) { Log("[MyPCProtection status]", ex); Run(() => { _myPcWarming = false; }); }
					});
				}
			}
			return vm;
		}

		// The Secure screen — each real-time protection badged from its own settings, with the
		// feature flags applied.
		object BuildSecure()
		{
			var vm = SecureViewModel.CreateSample(IsPro);
			vm.OpenCommand = OpenCommand;
			SecureToolStatus(vm);
			// Cards for features that are switched off are removed before badging, so they are
			// never shown or badged.
			if (!Services.FeatureFlags.IsOn("networkmonitor"))
				vm.RealTime.RemoveAll(c => c.Key == NetMonKey);
			if (!Services.FeatureFlags.IsOn("secretsguard"))
				vm.RealTime.RemoveAll(c => c.Key == SecretsKey);
			// Only Pro users get live badges; other users see the sample's badges.
			if (IsPro)
				foreach (var c in vm.RealTime)
				{
					bool on = false;
					try
					{
						// If reading a card's settings throws, or the card's key matches none of
						// these, on stays false and the card shows Off.
						if (c.Key == "blocker") on = Services.FeatureFlags.IsOn("blocker") && new Services.Blocker.BlockerStore().LoadSettings().Enabled;
						else if (c.Key == "ransomware") on = Services.FeatureFlags.IsOn("ransomware") && new Services.Ransomware.RansomwareShield().LoadSettings().Enabled;
						else if (c.Key == SecretsKey) on = !Services.Startup.SafeModeFlag.IsOn();
						else if (c.Key == NetMonKey) on = Services.NetworkMonitor.NetMonSettings.Load().Alerts;
					}
					catch (Exception) { }
					Badge(c, on);
					// Cleared on every card for Pro users.
					c.IsPro = false;
				}
			return vm;
		}

		void SecureToolStatus(SecureViewModel vm)
		{
			// The cached summary first, only when it is in the current language; then a fresh one.
			string lang = Services.Localization.Loc.Language?.Code;
			// The cached summary is applied at once only if it was made in the current language,
			// so a language switch never shows stale text. A fresh summary is always computed
			// afterwards.
			if (_secureStatusLang == lang)
				ApplySecureStatus(vm, _secureStatus);
			System.Threading.Tasks.Task.Run(() =>
			{
				try
				{
					// The cache is tagged with the language captured before the task started, not
					// with the language at the moment the summary finishes.
					GatherSecureStatus(vm, lang);
				}
				catch (Exception ex) { Log("[Secure status]", ex); }
			});
		}

		static void Badge(ToolCard c, bool on)
		{
			// Both the localized text and the two colour values follow the on flag.
			c.Badge = Loc.T(on ? "Home.Badge.On" : "Home.Badge.Off");
			c.BadgeColor = on ? Palette.Hex("#10B981") : Palette.Hex("#6B7280");
			c.BadgeTint = on ? Palette.Hex("#ECFDF5") : Palette.Hex("#F3F4F6");
		}

		// The Blocker view: its settings, actions, and a 2-second change watcher.
		object BuildBlocker()
		{
			var store = new Services.Blocker.BlockerStore();
			var vm = BlockerViewModel.Load(IsPro, store);
			vm.GetProCommand = GetProFor("blocker");
			var lockGuard = new Services.Blocker.LockModeGuard();
			// Lock mode shows as on only for Pro users whose saved lock state is on.
			vm.LockOn = IsPro && lockGuard.Load().On;
			vm.ShowLock = Services.FeatureFlags.IsOn("lockmode");
			// If the definitions date can't be read, the property keeps its default.
			try { vm.DefinitionsUpdated = DefinitionsUpdatedText(); } catch (Exception) { }
			vm.BackCommand = BackCommand;
			vm.UpgradeCommand = new DelegateCommand(Upgrade);
			vm.NotSpywareCommand = new DelegateCommand<BlockEvent>(ev =>
			{
				if (ev?.Detection == null) return;
				var result = NotSpywareWindow.Ask(System.Windows.Application.Current?.MainWindow, ev.Detection);
				// Only a report that was sent, or a detection already known, marks the row as
				// reported; any other result leaves it unchanged.
				if (result == Services.Reputation.FpResult.Sent || result == Services.Reputation.FpResult.AlreadyKnown)
					ev.Reported = true;
			});
			vm.AllowedProgramsCommand = new DelegateCommand(() =>
			{
				var list = store.LoadAllowed();
				// Allowed programs are listed one per line, or the none-allowed message is shown
				// when the list is empty.
				Tell(list.Count == 0 ? Loc.T("Home.Blocker.NoneAllowed")
					: Loc.F("Home.Blocker.AllowedList", string.Join("\n", list)));
			});
			vm.Changed = prop =>
			{
				// Settings are reloaded from the store on every property change. Only the changed
				// property is copied in, and the whole settings object is saved again, even for
				// LockOn.
				var s = store.LoadSettings();
				if (prop == "IsOn") s.Enabled = vm.IsOn;
				if (prop == "AskUnsigned") s.AskAboutUnsigned = vm.AskUnsigned;
				// When ProtectionSaved returns false the handler stops here, so a pending
				// lock-mode change is not applied.
				if (!ProtectionSaved(() => store.SaveSettings(s), () => { if (prop == "IsOn") vm.IsOn = true; }))
					return;
				if (prop == "LockOn")
				{
					if (vm.LockOn)
					{
						// Declining the confirmation sets the toggle back to off. Turning lock
						// mode on is started on a task that is not awaited.
						if (!Confirm(Loc.T("Home.LockMode.Confirm"), "DraleRel")) { vm.LockOn = false; return; }
						System.Threading.Tasks.Task.Run(() => lockGuard.TurnOn());
					}
					else ProtectionSaved(() => lockGuard.TurnOff("by you"), () => vm.LockOn = true);
				}
			};
			WatchBlockerChanges(vm, store, lockGuard);
			return vm;
		}

		void WatchBlockerChanges(BlockerViewModel vm,
			Services.Blocker.BlockerStore store, Services.Blocker.LockModeGuard lockGuard)
		{
			// The stamp is the later of the lock file's and activity.json's write times; a file
			// that can't be read counts as DateTime.MinValue.
			Func<DateTime> stamp = () =>
			{
				var file = DateTime.MinValue;
				var log = DateTime.MinValue;
				try { file = File.GetLastWriteTimeUtc(lockGuard.File); } catch (Exception) { }
				try { log = File.GetLastWriteTimeUtc(Path.Combine(store.Root, "activity.json")); } catch (Exception) { }
				return file > log ? file : log;
			};
			var seen = stamp();
			var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
			timer.Tick += (s, e) =>
			{
				// The timer stops itself once the blocker view is no longer the current screen.
				if (Current == null || Current.Screen != (object)vm) { timer.Stop(); return; }
				var now = stamp();
				if (now == seen) return;
				seen = now;
				// Polling stops on the first change it sees and calls Refresh; this timer never
				// restarts itself.
				timer.Stop();
				Refresh();
			};
			timer.Start();
		}

		// The definitions age line — the newest database file in the shared data folder,
		// today or the date.
		string DefinitionsUpdatedText()
		{
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel");
			// Only *.db files are considered. A missing folder, or a folder with no such file,
			// gives an empty string.
			var newest = !Directory.Exists(dir)
				? null
				: Directory.GetFiles(dir, "*.db").Select(p => new FileInfo(p)).OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
			if (newest == null) return "";
			// Both sides use local time. A file written today at 09:15 gives the today text with
			// that time; a file written on an earlier day gives only its month and day.
			return newest.LastWriteTime.Date == DateTime.Today
				? Loc.F("Home.LastScan.Today", Loc.Time(newest.LastWriteTime))
				: Loc.MonthDay(newest.LastWriteTime);
		}

		// The Ransomware Shield view.
		object BuildRansomware()
		{
			var shield = new Services.Ransomware.RansomwareShield();
			// The app's user folders are merged in before the view model loads the shield's state.
			Services.Ransomware.RansomwareShield.MergeAppUserFolders();
			var vm = RansomwareViewModel.Load(IsPro, shield);
			vm.GetProCommand = GetProFor("ransomware");
			vm.BackCommand = BackCommand;
			vm.UpgradeCommand = new DelegateCommand(Upgrade);
			vm.Toggled = on =>
			{
				var s = shield.LoadSettings(); s.Enabled = on;
				// Refresh runs whatever ProtectionSaved returns, so the toggle always shows the
				// stored state afterwards.
				ProtectionSaved(() => shield.SaveSettings(s));
				Refresh();
			};
			vm.AddFolderCommand = new DelegateCommand(() =>
			{
				using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = Loc.T("Home.Ransomware.ChooseFolder") })
				{
					// The using block disposes the dialog; cancelling returns without changing
					// anything.
					if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
					// Folders the shield can't protect are rejected with a message before the
					// settings are loaded.
					if (!Services.Ransomware.RansomwareShield.CanProtect(dlg.SelectedPath))
					{
						Tell(Loc.T("Home.Ransomware.CantProtect"));
						return;
					}
					var s = shield.LoadSettings();
					Services.Ransomware.RansomwareShield.AddFolder(s, dlg.SelectedPath);
					shield.SaveSettings(s);
					Refresh();
				}
			});
			vm.RemoveFolderCommand = new DelegateCommand<FolderRow>(f =>
			{
				if (f == null) return;
				var s = shield.LoadSettings();
				Services.Ransomware.RansomwareShield.RemoveFolder(s, f.Path);
				shield.SaveSettings(s);
				Refresh();
			});
			return vm;
		}

		// The Notification Spam view.
		object BuildNotifications()
		{
			var svc = new Services.SecurityExtras.NotificationSpam();
			var vm = NotificationsViewModel.Load(svc);
			try
			{
				// The pages allowed to notify, and how many of them are flagged, go to the Home status.
				var asking = vm.Sites.Where(s => s.Kind == svc.KindWords(Services.SecurityExtras.NotificationSpam.KindAllow)).ToList();
				Services.Utils.SecureStatus.MarkFirefoxNotif(asking.Count,
					asking.Count(s => s.Banner.Contains("bad site")));
			}
			catch (Exception) { }
			vm.BackCommand = BackCommand;
			Action<IEnumerable<NotifRow>> remove = rows =>
			{
				var spam = new Services.SecurityExtras.NotificationSpam();
				// Which browsers are running is checked once and reused for every row in this
				// batch.
				var browsers = Services.SecurityExtras.NotificationSpam.IsRunning();
				int chrome = 0;
				int allowed = 0;
				foreach (var r in rows)
				{
					// Only successful removals are counted. For example, 3 rows with 2 removed,
					// one of them from the Chrome browser constant, gives the removed message for
					// 2 with a restart note for 1.
					if (spam.RemovePermission(r.Domain, r.Browser, r.Kind, browsers))
					{
						if (r.Browser == Services.SecurityExtras.NotificationSpam.Chrome) chrome++;
						allowed++;
					}
				}
				Tell(chrome == 0 ? Loc.F("Home.Notifications.Removed.NoneOf", allowed)
					: Loc.F("Home.Notifications.Removed", allowed, Loc.F("Notif.RestartChrome", chrome)));
			};
			vm.RemoveCommand = new DelegateCommand<NotifRow>(r => remove(new[] { r }));
			// Sites is copied with ToList before removal starts.
			vm.RemoveAllCommand = new DelegateCommand(() => remove(vm.Sites.ToList()));
			return vm;
		}

		// The Camera & Microphone Protection view.
		object BuildCamera()
		{
			var svc = new Services.SecurityExtras.CameraMic();
			var vm = CameraViewModel.Load(svc);
			vm.AlertUnknown = CameraAlertsOn;
			vm.AlertChanged = on => { CameraAlertsOn = on; };
			vm.BackCommand = BackCommand;
			vm.BlockCommand = new DelegateCommand<CamRow>(r =>
			{
				// Rows that are already blocked are skipped before any confirmation is shown.
				if (r == null || r.Blocked) return;
				if (!Confirm(Loc.F("Home.Camera.BlockConfirm", r.Name), "DraleRel")) return;
				// One RescueCenter is shared by every device the app uses; a device that fails to
				// block is logged and the loop moves on to the next.
				var rescue = new Services.Rescue.RescueCenter();
				foreach (var d in r.Uses)
					try { svc.Block(d, rescue); } catch (Exception ex) { Log("camera block", ex); }
				Refresh();
			});
			return vm;
		}

		// The Camera & Microphone alerts on/off, kept as a marker file in local app data.
		static string CameraAlertFile => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "camera-alerts-off");

		public static bool CameraAlertsOn
		{
			// The presence of the marker file means alerts are off; when the file is absent they
			// are on.
			get => !File.Exists(CameraAlertFile);
			set
			{
				// Write failures are swallowed, so a change that fails to save is silently lost
				// and the getter keeps reporting the file's actual state.
				try
				{
					if (value) File.Delete(CameraAlertFile);
					else
					{
						// The folder is created first so that writing the marker can't fail just
						// because the folder is missing.
						Directory.CreateDirectory(Path.GetDirectoryName(CameraAlertFile));
						File.WriteAllText(CameraAlertFile, "off");
					}
				}
				catch (Exception) { }
			}
		}

		// The Account Protection view — browser sessions, with the scan, list and sign-out.
		object BuildAccount(string removed)
		{
			var vm = AccountViewModel.Load(removed);
			vm.BackCommand = BackCommand;
			vm.ShowListCommand = new DelegateCommand<AcctBrowserRow>(b =>
			{
				if (b == null) return;
				// At most 80 sites are listed. For example, 95 sites shows 80 of them plus the
				// more-sites line with 15.
				Tell(b.Sites == null || b.Sites.Count == 0
					? Loc.F("Home.Account.NoPasswords", b.Name)
					: Loc.F("Home.Account.SitesList", b.Name, string.Join("\n", b.Sites.Take(80)))
						+ (b.Sites.Count > 80 ? "\n" + Loc.P("Home.Account.MoreSites", b.Sites.Count - 80) : ""));
			});
			vm.OpenSettingsCommand = new DelegateCommand<AcctBrowserRow>(b =>
			{
				if (b?.Data == null) return;
				if (!Services.SecurityExtras.AccountProtection.OpenPasswordPage(b.Data.Browser))
					Log("account: couldn't open the password page of " + b.Data.Browser, null);
			});
			vm.SignOutCommand = new DelegateCommand(() =>
			{
				if (!Confirm(Loc.T("Home.Account.SignOutConfirm"), "DraleRel")) return;
				var p = new Services.SecurityExtras.AccountProtection();
				// Rows without browser data are left out of the sign-out.
				var results = p.SignOutEverywhere(vm.Browsers.Select(b => b.Data).Where(d => d != null));
				// Each browser's result string is joined into one status line.
				vm.Message = string.Join(" · ", results);
				// Only a sweep where every browser signed out marks the step done.
				if (vm.Steps.FirstOrDefault(x => x.Key == "clear") != null
					&& results.All(r => r.EndsWith("signed out")))
				{
					var done = Services.SecurityExtras.AccountProtection.LoadChecklist();
					done.Add("clear");
					Services.SecurityExtras.AccountProtection.SaveChecklist(done);
				}
			});
			return vm;
		}

		// Redirects extensions:<browser> to that browser's optimize screen, a bare extensions to
		// optimize:browsers; other keys pass through.
		internal static string RedirectKey(string key)
		{
			// Example: "extensions:foo" tries ByName and then Get; if neither finds it, the result
			// is "optimize:foo". Both "extensions" and "extensions:" give "optimize:browsers", and
			// "scan" passes through unchanged.
			if (string.IsNullOrEmpty(key)) return key;
			string[] p = key.Split(':');
			if (p[0] != "extensions") return key;
			if (p.Length > 1 && p[1].Length > 0)
			{
				var d = Services.Browsers.BrowserCatalog.ByName(p[1]) ?? Services.Browsers.BrowserCatalog.Get(p[1]);
				return "optimize:" + (d?.Id ?? p[1].ToLowerInvariant());
			}
			return "optimize:browsers";
		}

		static Services.Rescue.RescueCenter StartupRescue()
		{
			// Returns null when the rescue center can't be constructed, so callers have to handle
			// null.
			try { return new Services.Rescue.RescueCenter(); } catch (Exception) { return null; }
		}
	}
}
