/*
 * Builds the manual scan screen, shows a one-time licence notice and shrinks oversized
 * screenshots. Each manual section gets its ticks from saved registry values and writes them back
 * on every change. Custom-location and spyware ticks are instead copied into the scan object's own
 * view models. Every section's Changed handler is wrapped so that any change also clears the
 * screen's notice. ManualNotice is pointed at the newest screen so that AddCustom can report a
 * refusal there. The seats check reads its data on a background task, then hands the decision to
 * Run, which records the notice as shown before it appears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Services;
using Services.Antispyware;
using Services.Localization;
using Services.Settings;
using Services.Utils;
using FennoLin.Models;
using FennoLin.ViewModels;
using FennoLin.ViewModels.Antispyware;
using FennoLin.ViewModels.NewUi;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
	public partial class NewUiController : Prism.Mvvm.BindableBase
	{
		/// <summary>
		/// A screenshot larger than 2 MB is scaled down step by step (at most six
		/// times by a quarter) until it fits; null if it never does.
		/// </summary>
		private static byte[] FitScreenshot(byte[] png, BitmapSource source)
		{
			// The input is returned unchanged when it is null, already within 2,097,152 bytes, or
			// there is no bitmap to rescale, so a small screenshot is never re-encoded.
			if (png == null || png.Length <= 2 * 1024 * 1024 || source == null)
			{
				return png;
			}
			double scale = 1;
			for (int attempt = 0; attempt < 6; attempt++)
			{
				// The factor compounds, giving 0.75, 0.5625, 0.42 and so on, down to about 0.178
				// on the sixth try. Each attempt rescales the original source, not the previous
				// result.
				scale *= 0.75;
				TransformedBitmap scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(scaled));
				using (MemoryStream stream = new MemoryStream())
				{
					encoder.Save(stream);
					if (stream.Length <= 2 * 1024 * 1024)
					{
						return stream.ToArray();
					}
				}
			}
			// Reached only when even the sixth, smallest encoding is still over 2 MB.
			return null;
		}

		/// <summary>The picture of the window taken when help was asked for, and its thumbnail; null when none was taken.</summary>
		byte[] _shotPng;
		BitmapSource _shotThumb;

		/// <summary>
		/// Takes a picture of the window as it shows the screen help is asked about (rendered
		/// as the game report's card is, as a PNG), fitted under 2 MB, with a 240-pixel-wide thumbnail.
		/// </summary>
		void TakeScreenshot()
		{
			_shotPng = null;
			_shotThumb = null;
			try
			{
				FrameworkElement root = Application.Current?.MainWindow?.Content as FrameworkElement;
				if (root == null || root.ActualWidth < 1 || root.ActualHeight < 1) return;
				RenderTargetBitmap bmp = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
				bmp.Render(root);
				bmp.Freeze();
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bmp));
				using (MemoryStream stream = new MemoryStream())
				{
					encoder.Save(stream);
					_shotPng = FitScreenshot(stream.ToArray(), bmp);
				}
				if (_shotPng == null) return;
				double scale = Math.Min(1, 240.0 / bmp.PixelWidth);
				TransformedBitmap thumb = new TransformedBitmap(bmp, new System.Windows.Media.ScaleTransform(scale, scale));
				thumb.Freeze();
				_shotThumb = thumb;
			}
			catch (Exception ex) { Log("[help] screenshot", ex); }
		}

		#region The license notice

		public LicenseNoticeViewModel LicenseNotice
		{
			get { return _licenseNotice; }
			set { SetProperty(ref _licenseNotice, value); }
		}

		/// <summary>
		/// The notice, ready to show. The manage button opens the subscription
		/// options; the closing button puts the notice away.
		/// </summary>
		public LicenseNoticeViewModel BuildLicenseNotice()
		{
			return new LicenseNoticeViewModel
			{
				ManageCommand = new Prism.Commands.DelegateCommand(() =>
				{
					// The notice is cleared before navigating, so it is gone when the subscription
					// options open.
					LicenseNotice = null;
					Go("options:subscription", true, false);
				}),
				CloseCommand = new Prism.Commands.DelegateCommand(() =>
				{
					LicenseNotice = null;
				})
			};
		}

		private void CheckSeatsFullNotice()
		{
			// Without a shell there is nowhere to show the notice, so nothing is read.
			if (_shell == null)
			{
				return;
			}
			Task.Run(() =>
			{
				DateTime? since = null;
				string shownFor = null;
				try
				{
					// If either read throws, the error is logged and since and shownFor stay null.
					// ShouldShowNotice then receives them as if nothing were recorded.
					since = new SubscriptionUtils().GetSeatsFullSince();
					shownFor = RegistryUtils.GetRegistryKeyValue<string>(SEATS_NOTICE_SHOWN_FOR, false);
				}
				catch (Exception ex)
				{
					Log("[license] seats notice", ex);
				}
				Run(() =>
				{
					// The flag is refreshed on every check, even when no notice follows, and Pro
					// always clears it.
					_seatsFull = since.HasValue && !IsPro;
					if (IsPro || !LicenseSeats.ShouldShowNotice(since, shownFor))
					{
						return;
					}
					try
					{
						// The full-since moment's ticks are stored under the same key shownFor is
						// read from, before the notice appears. A failed write is ignored and the
						// notice still shows.
						RegistryUtils.SetRegistryKeyValue(SEATS_NOTICE_SHOWN_FOR, since.Value.Ticks.ToString());
					}
					catch (Exception)
					{
					}
					Log("[license] code already used on all its computers: showing the notice (now Free)", null);
					LicenseNotice = BuildLicenseNotice();
				});
			}).Forget("seats notice");
		}
		#endregion

		#region The manual scan

		internal static string AllCookiesLabel { get { return Loc.T("Scan.Manual.Item.AllCookies"); } }

		private static string ItemLabel(string id)
		{
			return Loc.T("Scan.Manual.Item." + id);
		}

		#region Saved ticks
		/// <summary>
		/// A key with no saved value falls back to whatever ScannerSettings.Recommended gives for
		/// it.
		/// </summary>
		private static bool SavedOption(string key)
		{
			return ReadSaved(key, ScannerSettings.Recommended(key));
		}

		private static bool ReadSaved(string name, bool fallback)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\DraleRel", false))
				{
					object value = key?.GetValue(name);
					// A saved value counts as on when its text contains "1", so "1" reads true and
					// "0" reads false. A missing key or value, or any exception, gives the
					// fallback.
					return value == null ? fallback : value.ToString().Contains("1");
				}
			}
			catch (Exception)
			{
				return fallback;
			}
		}

		private static void SaveOption(string key, bool on)
		{
			RegistryUtils.SetRegistrySettingValue(key, on);
		}

		private CheckItem OptionItem(string key, string label, string group = null)
		{
			// Only items that are off by default carry the safety hint.
			CheckItem item = new CheckItem
			{
				Key = key,
				Name = label,
				Group = group,
				IsChecked = SavedOption(key),
				Hint = ScannerSettings.Recommended(key) ? null : Loc.T("Scan.Manual.OffForSafety")
			};
			// Every tick change is written straight back under this item's own key, captured by
			// the handler.
			item.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(CheckItem.IsChecked))
				{
					SaveOption(key, item.IsChecked);
				}
			};
			return item;
		}

		private ManualSection NoteSection(string key, bool pro)
		{
			// First throws if Cats has no entry with this key.
			Cat cat = Cats.First(c => c.Key == key);
			ManualSection section = new ManualSection
			{
				Key = key,
				Name = cat.Name,
				Note = Loc.T(cat.Id == "ExtraCopies" ? "Scan.Manual.Note.ExtraCopies2" : "Scan.Manual.Note." + cat.Id),
				IsPro = pro && !IsPro,
				Feature = pro && !IsPro ? cat.Feature : null
			};
			// Pro-locked sections keep their default tick. Other sections read their saved tick
			// under SectionKeyPrefix plus the key, defaulting to on.
			if (!section.IsPro)
			{
				section.SetOwn(ReadSaved(SectionKeyPrefix + key, true));
			}
			// Changed is assigned after SetOwn, so loading the saved tick cannot trigger this
			// save.
			section.Changed = x => RegistryUtils.SetRegistrySettingValue(SectionKeyPrefix + key, x.OwnChecked);
			return section;
		}
		#endregion

		private object BuildManual()
		{
			ManualViewModel vm = new ManualViewModel();

			// Registry is the only section open when the screen is first built.
			vm.Sections.Add(new ManualSection
			{
				Key = "registry", Name = CatName("registry"), IsOpen = true,
				Items = RegistryItems.Select(i => OptionItem(i[0], ItemLabel(i[1]))).ToList()
			});
			vm.Sections.Add(new ManualSection
			{
				Key = "junk", Name = CatName("junk"),
				Items = JunkItems.Select(i => OptionItem(i[0], ItemLabel(i[1]))).ToList()
			});
			// A browser's group label goes only on its first item (n == 0), so each browser's
			// heading appears once.
			vm.Sections.Add(new ManualSection
			{
				Key = "junk", Name = Loc.T("Scan.Manual.Section.BrowserJunk"), Unit = "Items",
				Items = BrowserItems.SelectMany(b => b.Item2.Select((i, n) => OptionItem(i[0], ItemLabel(i[1]), n == 0 ? b.Item1 : null))).ToList()
			});
			// The all-cookies item is appended after the individual cookie items, under its own
			// group label.
			vm.Sections.Add(new ManualSection
			{
				Key = "cookies", Name = CatName("cookies"), Unit = "Items",
				Items = CookieItems.Select(i => OptionItem(i[0], i[1]))
					.Concat(new[] { OptionItem(AllCookiesKey, AllCookiesLabel, Loc.T("Scan.Manual.Group.WhichCookies")) })
					.ToList()
			});
			ManualSection applications = BuildApplicationsSection();
			vm.Sections.Add(applications);
			AddMoreCleanSections(vm);
			#region Custom locations
			ManualSection custom = new ManualSection
			{
				Key = "junk", Name = Loc.T("Scan.Manual.Section.Custom"), Unit = "Locations",
				Note = Loc.T("Scan.Manual.Custom.Note")
			};
			// Rebuilds custom.Items from the scan's location list each time it runs, giving an
			// empty list when there is no scan. Each new CheckItem copies its tick back into
			// IsSelected on its location.
			Action refreshCustom = () =>
				custom.Items = (_scan?.CustomScanLocations ?? new ObservableCollection<CustomScanLocationViewModel>())
					.Select(l =>
					{
						CheckItem ci = new CheckItem { Key = l, Name = l.FullPath, IsChecked = l.IsSelected };
						ci.PropertyChanged += (s, e) =>
						{
							if (e.PropertyName == nameof(CheckItem.IsChecked))
							{
								l.IsSelected = ci.IsChecked;
							}
						};
						return ci;
					}).ToList();
			refreshCustom();
			custom.SelectFolderCommand = new Prism.Commands.DelegateCommand(() =>
			{
				using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
				{
					dialog.Description = Loc.T("Scan.Manual.Custom.ChooseFolder");
					if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						AddCustom(dialog.SelectedPath, false, refreshCustom, custom);
					}
				}
			});
			custom.SelectFileCommand = new Prism.Commands.DelegateCommand(() =>
			{
				OpenFileDialog dialog = new OpenFileDialog
				{
					Title = Loc.T("Scan.Manual.Custom.ChooseFile"),
					CheckFileExists = true
				};
				if (dialog.ShowDialog() == true)
				{
					AddCustom(dialog.FileName, true, refreshCustom, custom);
				}
			});
			// The section opens only when it has locations. An empty one is also unticked, so it
			// adds nothing to a scan.
			custom.IsOpen = custom.Items.Count > 0;
			if (custom.Items.Count == 0)
			{
				custom.SetOwn(false);
			}
			vm.Sections.Add(custom);
			#endregion

			vm.Sections.Add(new ManualSection
			{
				Key = "software", Name = CatName("software"), Note = Loc.T("Scan.Manual.Note.Software"),
				Items = new List<CheckItem>
				{
					OptionItem("IsSoftwareUpdatesScanEnabled", ItemLabel("SoftwareUpdates"))
				}
			});
			vm.Sections.Add(NoteSection(WinCleanupKey, false));
			vm.Sections.Add(NoteSection("sysopt", false));
			vm.Sections.Add(NoteSection("netopt", false));
			vm.Sections.Add(NoteSection("drivers", false));
			vm.Sections.Add(NoteSection("dlls", false));
			vm.Sections.Add(NoteSection(UnusedStartupKey, false));
			vm.Sections.Add(NoteSection(ExtraCopiesKey, false));
			if (!IsPro)
			{
				// Only Free lists the quick check.
				vm.Sections.Add(NoteSection("quickcheck", false));
			}
			vm.Sections.Add(NoteSection("holes", true));
			vm.Sections.Add(NoteSection("antivirus", true));
			vm.Sections.Add(NoteSection("firewall", true));
			#region Spyware (Pro keeps the drive and folder selector)
			// Free users see the section locked behind the "spywarescan" feature. Pro users get
			// the drive and folder options as items.
			ManualSection spyware = new ManualSection
			{
				Key = "spyware", Name = CatName("spyware"), Unit = "Locations",
				IsPro = !IsPro, Feature = IsPro ? null : "spywarescan"
			};
			// For Pro with no spyware settings available, the section has no items and no note.
			if (IsPro && _scan?.SpywareScanSettings != null)
			{
				spyware.Items = _scan.SpywareScanSettings.Select(o =>
				{
					CheckItem ci = new CheckItem
					{
						Key = o,
						Name = o.IsDriveOption ? Loc.F("Scan.Manual.WholeDrive", o.DisplayName) : o.DisplayName,
						IsChecked = o.IsSelected
					};
					ci.PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == nameof(CheckItem.IsChecked))
						{
							o.IsSelected = ci.IsChecked;
						}
					};
					return ci;
				}).ToList();
			}
			else if (!IsPro)
			{
				spyware.Note = Loc.T("Scan.Manual.ProLine.Spyware");
			}
			vm.Sections.Add(spyware);
			#endregion

			// Any change of a section clears the notice.
			foreach (ManualSection section in vm.Sections)
			{
				// The earlier handler is kept and called first, so NoteSection's saving still runs
				// before the notice is cleared.
				Action<ManualSection> prev = section.Changed;
				section.Changed = (x) =>
				{
					prev?.Invoke(x);
					vm.Notice = null;
				};
			}
			// Rebound on every build, so AddCustom reports to the most recently built screen.
			ManualNotice = (t) => vm.Notice = t;
			vm.BackCommand = new Prism.Commands.DelegateCommand(() => Go("home", true, true));
			vm.GetProCommand = GetProFor("manual");
			vm.SelectAllCommand = new Prism.Commands.DelegateCommand(() =>
			{
				// Sections locked to Pro are not selected.
				foreach (ManualSection section in vm.Sections.Where(s => !s.IsPro))
				{
					section.IsChecked = true;
				}
			});
			vm.RestoreDefaultsCommand = new Prism.Commands.DelegateCommand(() =>
			{
				// Unlocked sections with no items are simply ticked. String keys go back to their
				// recommended value, spyware folders on and whole drives off, custom locations
				// off, and any other key on. Raise follows the item changes.
				foreach (ManualSection section in vm.Sections.Where(s => !s.IsPro))
				{
					if (section.Items.Count == 0)
					{
						section.IsChecked = true;
						continue;
					}
					foreach (CheckItem item in section.Items)
					{
						if (item.Key is string)
						{
							item.IsChecked = ScannerSettings.Recommended((string) item.Key);
						}
						else if (item.Key is SpywareOptionInfoViewModel)
						{
							item.IsChecked = !((SpywareOptionInfoViewModel) item.Key).IsDriveOption;
						}
						else if (item.Key is CustomScanLocationViewModel)
						{
							item.IsChecked = false;
						}
						else
						{
							item.IsChecked = true;
						}
					}
					section.Raise();
				}
				vm.Notice = Loc.T("Scan.Manual.Restored");
			});
			vm.ScanCommand = new Prism.Commands.DelegateCommand(() =>
			{
				HashSet<string> keys = ManualCategories(vm.Sections);
				// An empty choice shows a notice instead of starting a scan.
				if (keys.Count == 0)
				{
					vm.Notice = Loc.T("Scan.Manual.ChooseOne");
					return;
				}
				StartScan(keys, false, null, false);
			});
			return vm;
		}

		/// <summary>
		/// The categories a manual scan starts with: the keys of the ticked
		/// sections, plus each one's extra key where it applies.
		/// </summary>
		internal static HashSet<string> ManualCategories(IEnumerable<ManualSection> sections)
		{
			// A section counts unless it is Pro-locked or its IsChecked is exactly false.
			List<ManualSection> chosen = sections.Where(s => !s.IsPro && s.IsChecked != false).ToList();
			// Duplicate keys collapse here. For example, ticking the junk, browser junk and custom
			// sections, which all use "junk", yields one "junk" entry.
			HashSet<string> keys = new HashSet<string>(chosen.Select(s => s.Key));
			foreach (ManualSection section in chosen)
			{
				// The extra key is added when there is no condition or the condition returns true.
				if (section.AlsoKey != null && (section.AlsoWhen == null || section.AlsoWhen()))
				{
					keys.Add(section.AlsoKey);
				}
			}
			return keys;
		}
		#endregion

		/// <summary>
		/// A path already listed is skipped; drive roots and system folders are
		/// refused.
		/// </summary>
		private void AddCustom(string path, bool isFile, Action refresh, ManualSection section)
		{
			if (_scan == null || string.IsNullOrEmpty(path))
			{
				return;
			}
			// The duplicate check compares the raw path, ignoring case, before the path is
			// normalised.
			if (_scan.CustomScanLocations.Any(l => string.Equals(l.FullPath, path, StringComparison.OrdinalIgnoreCase)))
			{
				return;
			}
			string fullPath = System.IO.Path.GetFullPath(path).TrimEnd('\\');
			string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
			// After trimming, a drive root such as "C:\" becomes "C:", whose length of 2 is caught
			// here. Anything whose path starts with the Windows folder's path is refused. Program
			// Files, Program Files (x86) and the user profile are refused only as exact matches,
			// so their subfolders are accepted.
			if (fullPath.Length <= 3
				|| fullPath.StartsWith(windows, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(fullPath, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
				|| string.Equals(fullPath, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
				|| string.Equals(fullPath, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
			{
				ManualNotice?.Invoke(Loc.T("Scan.Manual.Custom.Refused"));
				return;
			}
			// A new location starts ticked. The list is then rebuilt and the section opened so the
			// new entry is visible.
			CustomScanLocationViewModel item = new CustomScanLocationViewModel(path, isFile, "SSK|") { IsSelected = true };
			_scan.CustomScanLocations.Add(item);
			refresh();
			section.IsOpen = true;
			// Go is called again only when the manual screen is the one currently shown.
			if (Current?.Key == "manual")
			{
				Go("manual", false, false);
			}
		}

		/// <summary>
		/// The mode a tool key switches on.
		/// </summary>
		private static Services.Modes.Mode ModeOf(string key)
		{
			// Any key other than these three maps to Mode.None.
			switch (key)
			{
				case "game": return Services.Modes.Mode.Game;
				case "battery": return Services.Modes.Mode.Battery;
				case "focus": return Services.Modes.Mode.Focus;
				default: return Services.Modes.Mode.None;
			}
		}

	}
}
