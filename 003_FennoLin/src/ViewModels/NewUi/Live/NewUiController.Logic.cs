/*
 * Builds the "My PC" health cards from facts gathered elsewhere, along with the text copy of the
 * page, the one-off restore banner, the safe-mode banner and the list of rarely used startup
 * programs. Each card method takes its facts plus a HealthResult. SetPill shows the verdict, and
 * only a flagged result adds FixText and buttons. PcInfoText later reads back the Title, Headline
 * and Lines the cards filled in. Two startup helpers read the list of enabled programs: one counts
 * those idle for 60 days, the other gathers the unused-startup findings. Failures in the notice
 * and count helpers are logged or turned into -1 rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Services.Localization;
using Services.PcHealth;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController
    {
        /// <summary>
        /// Sets the adapter count as the card headline and adds at most one Wi-Fi line and one
        /// Ethernet line, each saying whether that adapter is connected.
        /// </summary>
        private static void NetworkLines(PcCard n)
        {
            // Loopback and tunnel interfaces are left out, so the count covers only physical or
            // virtual adapters a user would recognise.
            var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                            && x.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                .ToList();
            n.Headline = Loc.P("Tuneup.MyPc.Net.Adapters", nics.Count);
            // Sorting by descending "is Up" puts a connected adapter first, so with two Wi-Fi
            // adapters where only the second is up, the line still reads connected.
            var wlan = nics.Where(x => x.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                .OrderByDescending(x => x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up).FirstOrDefault();
            var eth = nics.Where(x => x.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                .OrderByDescending(x => x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up).FirstOrDefault();
            if (wlan != null)
                n.Lines.Add(Loc.T(wlan.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up ? "Tuneup.MyPc.Net.WifiConnected" : "Tuneup.MyPc.Net.WifiDisconnected"));
            if (eth != null)
                n.Lines.Add(Loc.T(eth.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up ? "Tuneup.MyPc.Net.EthernetConnected" : "Tuneup.MyPc.Net.EthernetDisconnected"));
        }

        // ── card content ────────

        private PcCard SecurityCard(PcHealthRules.OsFacts os, HealthResult r)
        {
            var c = new PcCard { Id = "security", Title = Loc.T("Tuneup.MyPc.Sec.Title") };
            SetPill(c, r);
            var ver = os.Major != 0 ? "Windows " + os.Major : "Windows";
            // Blocker is null off Windows 10, where no upgrade check runs. An empty string means
            // the machine can upgrade, and any other text is the reason it can't.
            var blocker = os.Major == 10 ? PcHealthReader.Win11Blocker() : null;
            var upgradeTip = blocker == null ? "" : " " + (blocker == ""
                ? Loc.T("Tuneup.MyPc.Sec.CanUpgradeFree")
                : Loc.F("Tuneup.MyPc.Sec.CantUpgradeWhy", blocker));
            if (os.Major == 10)
            {
                // An edition containing "Enterprise" and ending in "S" counts as LTSC. For example
                // "EnterpriseS" matches but plain "Enterprise" does not.
                var ltsc = (os.EditionId ?? "").IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0
                           && (os.EditionId ?? "").EndsWith("S", StringComparison.Ordinal);
                // EsuEnrolled has three states: true and false get their own headlines, and null
                // (not known) falls back to plain "Windows 10".
                c.Headline = ltsc ? "Windows 10 LTSC"
                    : (os.EsuEnrolled == true ? Loc.T("Tuneup.MyPc.Sec.Enrolled")
                       : (os.EsuEnrolled == false ? Loc.T("Tuneup.MyPc.Sec.NotEnrolled") : "Windows 10"));
                // LTSC is excluded because its headline already names the edition, so the
                // enrolment end date is not shown for it.
                if (os.EsuEnrolled == true && !ltsc) c.Lines.Add(Loc.F("Tuneup.MyPc.Sec.UpdatesUntil", MediumDate(os.EsuEnd)));
                // The upgrade hint goes in the lines only when the card is healthy. A flagged card
                // carries it inside FixText through upgradeTip instead.
                if (r.Level == HealthLevel.Healthy && blocker != null) c.Lines.Add(Loc.T(blocker == "" ? "Tuneup.MyPc.Sec.CanUpgrade" : "Tuneup.MyPc.Sec.CantUpgrade"));
            }
            else
            {
                c.Headline = os.Build > 0 ? Loc.F("Tuneup.MyPc.Sec.VersionBuild", ver, os.Build) : ver;
            }
            // The branches are checked in order, so a Windows 10 machine that is not enrolled gets
            // the enrol text even if its level is also Outdated.
            if (r.Flagged)
            {
                if (os.Major == 10 && os.EsuEnrolled == false)
                {
                    c.FixText = Loc.F("Tuneup.MyPc.Sec.EnrollText", MediumDate(os.EsuEnd)) + upgradeTip;
                    c.Buttons.Add(Btn("Tuneup.MyPc.Btn.EnrollFree", () => OpenUrl("ms-settings:windowsupdate")));
                }
                else if (os.Major == 10 && r.Level == HealthLevel.Outdated)
                {
                    c.FixText = Loc.F("Tuneup.MyPc.Sec.EsuEnds", MediumDate(os.EsuEnd)) + upgradeTip;
                    c.Buttons.Add(Btn("Tuneup.MyPc.Btn.OpenWindowsUpdate", () => OpenUrl("ms-settings:windowsupdate")));
                }
                else if (os.Major >= 11)
                {
                    c.FixText = Loc.T("Tuneup.MyPc.Sec.Win11Old");
                    c.Buttons.Add(Btn("Tuneup.MyPc.Btn.CheckNow", () => OpenUrl("ms-settings:windowsupdate")));
                }
                else
                {
                    // Any other flagged case gets only the unsupported text and no button.
                    c.FixText = Loc.F("Tuneup.MyPc.Sec.Unsupported", ver);
                }
            }
            return c;
        }

        private PcCard UpdateCard(DateTime? last, HealthResult r, PcHealthRules.OsFacts os, HealthResult sec)
        {
            var c = new PcCard { Id = "update", Title = Loc.T("Tuneup.MyPc.Update.Title") };
            SetPill(c, r);
            // A date in the current year shows as month and day. An older one shows the full
            // medium date, so 2 March last year keeps its year.
            if (last.HasValue)
                c.Headline = Loc.F("Tuneup.MyPc.Update.Last",
                    last.Value.Year == DateTime.Now.Year ? Loc.MonthDay(last.Value) : MediumDate(last.Value));
            else c.Lines.Add(Loc.T("Tuneup.MyPc.Update.NoHistory"));
            if (r.Flagged)
            {
                // The restart check runs only for a flagged card, and it puts the
                // waiting-for-restart sentence in front of the main advice.
                var waiting = PcHealthReader.UpdatesWaitingForRestart();
                // The not-enrolled wording is used only when the security card is flagged for the
                // same missing enrolment, so the two cards give matching advice.
                c.FixText = (waiting ? Loc.T("Tuneup.MyPc.Update.WaitingRestart") + " " : "")
                            + Loc.T(os.Major == 10 && os.EsuEnrolled == false && sec.Flagged
                                ? "Tuneup.MyPc.Update.NotEnrolled"
                                : "Tuneup.MyPc.Update.InstallSoon");
                c.Buttons.Add(Btn("Tuneup.MyPc.Btn.CheckNow", () => OpenUrl("ms-settings:windowsupdate")));
            }
            return c;
        }

        private PcCard StartupCard(List<KeyValuePair<DateTime, double>> boots, double? usual, HealthResult r)
        {
            var c = new PcCard { Id = "startup", Title = Loc.T("Tuneup.MyPc.Startup.Title") };
            SetPill(c, r);
            // With no boot records the card shows only the not-yet line and has no headline, even
            // if flagged.
            if (boots.Count == 0) { c.Lines.Add(Loc.T("Tuneup.MyPc.Startup.NotYet")); return c; }
            // The first entry is treated as the latest boot, so callers must pass the list newest
            // first.
            var last = boots[0];
            // Seconds are rounded before pluralising, so 23.6 s shows as 24.
            c.Headline = Loc.P("Tuneup.MyPc.Startup.Seconds", (long)Math.Round(last.Value));
            c.HeadlineTail = " " + Loc.T("Tuneup.MyPc.Startup.ToStart");
            c.Lines.Add(usual.HasValue ? Loc.F("Tuneup.MyPc.Startup.MeasuredUsually", Loc.MonthDay(last.Key), Math.Round(usual.Value)) : Loc.F("Tuneup.MyPc.Startup.Measured", Loc.MonthDay(last.Key)));
            if (r.Flagged)
            {
                // A result of -1 means the count failed, and 0 means none were found. Both fail
                // the "> 0" test and fall back to the generic turn-off advice.
                var unused = RarelyUsedStartupPrograms();
                c.FixText = (usual.HasValue ? Loc.F("Tuneup.MyPc.Startup.UsuallyTakes", Math.Round(usual.Value)) + " " : "")
                            + (unused > 0 ? Loc.P("Tuneup.MyPc.Startup.RarelyUsed", unused) : Loc.T("Tuneup.MyPc.Startup.TurnOff"));
                c.Buttons.Add(Btn("Tuneup.MyPc.Btn.StartupManager", () => Go("optimize")));
            }
            return c;
        }

        /// <summary>
        /// Counts enabled startup items whose last known use is at least 60 days old, or returns -1
        /// when the service is missing or anything throws.
        /// </summary>
        private int RarelyUsedStartupPrograms()
        {
            try
            {
                var svc = Get<Services.Interfaces.IStartupOptimizerWindowsService>();
                if (svc == null) return -1;
                var ua = Services.Bloatware.BloatwareService.ReadUserAssist();
                int n = 0;
                // Blocks on the async item list, because the card is built synchronously.
                var items = svc.GetItemsAsync().Result.Where(i => i.IsEnabled);
                foreach (var item in items)
                {
                    var exe = System.IO.Path.GetFileName(item.File ?? "");
                    DateTime? last = null;
                    // The exe.Length check matters because every key ends with an empty string, so
                    // without it an item with no file name would match all entries. Among several
                    // matches, the latest date wins.
                    var keys = ua.Where(kv => exe.Length > 0 && kv.Key.EndsWith(exe, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).ToList();
                    if (keys.Count > 0) last = keys.Max();
                    else
                    {
                        // When usage history has no entry, the file's last-access time is used. An
                        // item with neither date is never counted.
                        try
                        {
                            var p = item.File ?? item.Path;
                            if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p))
                                last = System.IO.File.GetLastAccessTime(p);
                        }
                        catch (Exception) { /* no file, no date, no vote */ }
                    }
                    // An item last used 75 days ago is counted, while one used 59 days ago is not.
                    if (last.HasValue && (DateTime.Now - last.Value).TotalDays >= 60d)
                        n++;
                }
                return n;
            }
            catch (Exception) { return -1; }
        }
        private PcCard StabilityCard(int crashes, int blue, double up, HealthResult r)
        {
            var c = new PcCard { Id = "stability", Title = Loc.T("Tuneup.MyPc.Stability.Title") };
            SetPill(c, r);
            // Crashes and blue screens are separate counts. Blue screens only add a line and never
            // change the headline.
            c.Headline = crashes == 0 ? Loc.T("Tuneup.MyPc.Stability.NoCrashes") : Loc.P("Tuneup.MyPc.Stability.Crashes", crashes);
            c.HeadlineTail = " " + Loc.T("Tuneup.MyPc.Stability.ThisWeek");
            if (blue > 0) c.Lines.Add(Loc.P("Tuneup.MyPc.Stability.BlueScreens", blue));
            // The value up is read as days since the last restart: under 1 reads today, under 2
            // yesterday, and otherwise it is truncated, so 3.7 shows as 3 days.
            c.Lines.Add(up < 1 ? Loc.T("Tuneup.MyPc.Stability.RestartToday")
                : (up < 2 ? Loc.T("Tuneup.MyPc.Stability.RestartYesterday")
                    : Loc.P("Tuneup.MyPc.Stability.RestartDaysAgo", (long)up)));
            if (r.Flagged)
            {
                // Repeated crashes or any blue screen send the user to Windows repair. A single
                // crash or none, while still flagged, only suggests a restart.
                if (crashes >= 2 || blue > 0)
                {
                    c.FixText = blue > 0
                        ? (crashes > 0 ? Loc.P("Tuneup.MyPc.Stability.BlueAndCrashes", crashes) : Loc.T("Tuneup.MyPc.Stability.BlueOnly"))
                        : Loc.P("Tuneup.MyPc.Stability.CrashesOnly", crashes);
                    c.Buttons.Add(Btn("Tuneup.MyPc.Btn.WindowsRepair", () => Go("repair")));
                }
                else
                {
                    c.FixText = Loc.T("Tuneup.MyPc.Stability.RestartRecommended");
                    c.Buttons.Add(Btn("Tuneup.MyPc.Btn.Restart", () =>
                    {
                        // The restart runs only after the user confirms. A failure to start
                        // shutdown.exe is logged and not rethrown.
                        if (!Confirm(Loc.T("Tuneup.MyPc.Stability.RestartConfirm"), "DraleRel")) return;
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true }); }
                        catch (Exception ex) { Log("restart", ex); }
                    }));
                }
            }
            return c;
        }

        private PcCard BatteryCard(PcHealthReader.BatteryFacts b, HealthResult r)
        {
            var c = new PcCard { Id = "battery", Title = Loc.T("Tuneup.MyPc.Battery.Title") };
            SetPill(c, r);
            // An unknown level means no capacity data, so the card stops before the percentage is
            // worked out from Design and Full.
            if (r.Level == HealthLevel.Unknown) { c.Lines.Add(Loc.T("Tuneup.MyPc.Battery.NoCapacity")); return c; }
            var pct = PcHealthRules.BatteryPercent(b.Design, b.Full);
            c.Headline = Pct(pct);
            c.HeadlineTail = " " + Loc.T("Tuneup.MyPc.Battery.OfOriginal");
            if (r.Level == HealthLevel.Healthy) c.Lines.Add(Loc.T("Tuneup.MyPc.Battery.NormalWear"));
            else c.FixText = Loc.F(r.Level == HealthLevel.NeedsCare ? "Tuneup.MyPc.Battery.Bad" : "Tuneup.MyPc.Battery.Worn", pct);
            return c;
        }

        private PcCard DrivesCard(List<string> verdicts, HealthResult r)
        {
            var c = new PcCard { Id = "drives", Title = Loc.T("Tuneup.MyPc.Drives.Title") };
            SetPill(c, r);
            // Verdicts are matched as exact strings "Bad", "Caution" and "Good". An empty verdict
            // means the drive was not checked.
            int bad = verdicts.Count(v => v == "Bad"), caution = verdicts.Count(v => v == "Caution");
            // Exactly one "Good" drive gets the singular headline. With verdicts "Good", "Caution"
            // and "" at a NeedsCare level, the headline says 1 needs attention and the line says 2
            // checked.
            c.Headline = r.Level == HealthLevel.Healthy
                ? (verdicts.Count(v => v == "Good") == 1 ? Loc.T("Tuneup.MyPc.Drives.Healthy") : Loc.T("Tuneup.MyPc.Drives.AllHealthy"))
                : (r.Level == HealthLevel.Unknown ? null : Loc.P("Tuneup.MyPc.Drives.NeedAttention", bad + caution));
            if (r.Level == HealthLevel.Unknown) c.Lines.Add(Loc.T("Tuneup.MyPc.Drives.NotAvailable"));
            else c.Lines.Add(Loc.P("Tuneup.MyPc.Drives.Checked", verdicts.Count(v => v.Length > 0)));
            if (r.Flagged)
            {
                // Any bad drive takes priority over caution-only drives when choosing the advice.
                c.FixText = Loc.T(bad > 0 ? "Tuneup.MyPc.Drives.Failing" : "Tuneup.MyPc.Drives.Wearing");
                c.Buttons.Add(Btn("Tuneup.MyPc.Btn.DiskHealth", () => Go("diskhealth")));
            }
            return c;
        }

        // the same content, as text (copy info)
        internal static string PcInfoText(MyPcViewModel vm)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Loc.F("Tuneup.MyPc.Info.Header", MediumDate(DateTime.Now)));
            sb.AppendLine();
            if (!string.IsNullOrEmpty(vm.VerdictBold)) { sb.AppendLine(vm.VerdictBold + (string.IsNullOrEmpty(vm.VerdictRest) ? "" : " " + vm.VerdictRest)); sb.AppendLine(); }
            sb.AppendLine(Loc.T("Tuneup.MyPc.Info.Health"));
            // The health section lists the Health entries plus the first three Cards, skipping any
            // with neither a pill nor a headline. A missing pill prints as "-".
            foreach (var p in vm.Health.Concat(vm.Cards.Take(3)))
                if (p.Pill != null || !string.IsNullOrEmpty(p.Headline)) sb.AppendLine("  " + p.Title + ": " + (p.Pill ?? "-") + (string.IsNullOrEmpty(p.Headline) ? "" : " (" + p.Headline + p.HeadlineTail + ")"));
            sb.AppendLine();
            sb.AppendLine(Loc.T("Tuneup.MyPc.Info.Hardware"));
            foreach (var c in vm.Cards)
            {
                // Gauge cards print their big value and unit instead of a headline. Empty pieces
                // and judged lines are dropped before joining with " · ".
                var head = c.IsGauge ? c.BigValue + c.BigUnit : c.Headline;
                sb.AppendLine("  " + c.Title + ": " + string.Join(" · ", new[] { head }.Concat(c.Lines.Where(l => !IsJudgedLine(l))).Where(s => !string.IsNullOrEmpty(s))));
            }
            foreach (var sp in vm.Specs) sb.AppendLine("  " + sp.Label + ": " + sp.Value);
            return sb.ToString();
        }

        // ── the restore notice (one-off) ─────────────────────────────

        private void CheckRestoreNotice()
        {
            try
            {
                // The banner slot holds one notice, so the restore notice waits while another
                // banner is showing.
                if (Frame.LicenseBanner != null) return;
                var n = Services.Antispyware.RestoreNotice.Pending();
                if (n <= 0) return;
                // The notice is marked shown before the banner is built, so it stays one-off even
                // if a later step throws.
                Services.Antispyware.RestoreNotice.MarkShown();
                Log("[Definitions] restore notice shown: " + n + " item(s)");
                // The variable is declared first so the close lambda can compare against this very
                // banner. Closing then never clears a newer banner that has replaced it.
                HomeScreenViewModel.LicenseBannerInfo banner = null; banner = new HomeScreenViewModel.LicenseBannerInfo
                {
                    NoticeId = RestoreNoticeId,
                    Text = Loc.P("Home.RestoredNotice", n),
                    CloseCommand = new DelegateCommand(() => { if (Frame.LicenseBanner == banner) Frame.LicenseBanner = null; })
                };
                Frame.LicenseBanner = banner;
            }
            catch (Exception ex) { Log("[Definitions] restore notice", ex); }
        }

        /// <summary>
        /// Bindable safe-mode banner. SetProperty raises the change only when the value differs.
        /// </summary>
        public SafeModeBannerViewModel SafeBanner
        {
            get => _safeBanner;
            set => SetProperty(ref _safeBanner, value);
        }

        /// <summary>
        /// Builds the safe-mode banner with its report and restart commands.
        /// </summary>
        public SafeModeBannerViewModel BuildSafeBanner()
        {
            // The report text is built when the command runs, from StartupGuard's crash counts,
            // stages and rebuilt-files flag at that moment.
            return new SafeModeBannerViewModel
            {
                SendReportCommand = new DelegateCommand(() => OpenGetHelp(
                    Services.Startup.SafeModeRules.ReportMessage(
                        Services.Startup.StartupGuard.PreviousCrashedStarts,
                        Services.Startup.StartupGuard.CrashStages,
                        Services.Startup.StartupGuard.FilesRebuilt))),
                RestartCommand = new DelegateCommand(() => RestartNormallyAction())
            };
        }

        /// <summary>The translated line to show on a scan while in safe mode,
        /// or null outside safe mode or for a feature that is not a scan.</summary>
        private static string SafeModeOffText(string feature)
        {
            // Both checks must pass: the app is in safe mode and the feature is one of the scan
            // features. Otherwise null means show nothing.
            if (!Services.Startup.StartupGuard.SafeMode) return null;
            if (feature == null || !Services.Startup.SafeModeRules.ScanFeatures.Contains(feature)) return null;
            return Services.Startup.SafeModeRules.ScanOffText(Services.Startup.StartupGuard.FilesRebuilt);
        }

        private static bool IsProgramCategory(string key)
        {
            return key == UnusedStartupKey || key == ExtraCopiesKey;
        }

        private System.Collections.Generic.List<ExtraItem> FindUnusedStartup()
        {
            var os = Environment.OSVersion.Version;
            // Returns an empty list for Windows versions below 6.2. For example, 6.1 returns
            // empty, while 6.2 and 10.0 continue.
            if (os.Major <= 6 && !(os.Major == 6 && os.Minor >= 2)) return new System.Collections.Generic.List<ExtraItem>();
            System.Collections.Generic.List<Services.Models.StartupItem> items;
            // The Quick() scope is disposed as soon as the list has been read. A null list becomes
            // empty, so the loop below is always safe to run.
            using (Services.WindwsStartupOptimizerUtils.Quick())
            {
                var log = Get<Services.Interfaces.ILog>() ?? new Services.Infrastructure.LoggerNoLog();
                items = new Services.WindwsStartupOptimizerUtils(log).getStartupItemList()
                        ?? new System.Collections.Generic.List<Services.Models.StartupItem>();
            }
            var sources = Services.Usage.LastUsedSources.Load();
            // the feature learns over weeks; telling someone "never used" when
            // there is no log yet is a different answer
            _startupStillLearning = sources.Log.WatchedDays < 14;
            var byCandidate = new System.Collections.Generic.Dictionary<Services.ScanCategories.StartupCandidate, Services.Models.StartupItem>();
            var candidates = new System.Collections.Generic.List<Services.ScanCategories.StartupCandidate>();
            foreach (var startupItem in items)
            {
                // Only registry run entries and startup-folder entries become candidates, and all
                // other item types are skipped.
                if (startupItem.Type != Services.Definitions.StartupItemTypes.Registry && startupItem.Type != Services.Definitions.StartupItemTypes.StartupPath) continue;
                // The exe path comes from File first and from Path only when File yields none.
                var exe = Services.Usage.LastUsedRules.ExeFrom(startupItem.File) ?? Services.Usage.LastUsedRules.ExeFrom(startupItem.Path);
                bool exists = false;
                // Any error while checking the file is treated as the file not existing.
                try { exists = !string.IsNullOrEmpty(exe) && System.IO.File.Exists(exe); } catch (Exception) { }
                var candidate = new Services.ScanCategories.StartupCandidate
                {
                    Name = startupItem.Name,
                    ExePath = exe,
                    Publisher = startupItem.Publisher == "N/A" ? null : startupItem.Publisher,
                    Enabled = startupItem.IsEnabled,
                    FileExists = exists,
                    RunKey = startupItem.Type == Services.Definitions.StartupItemTypes.Registry ? startupItem.Path : null,
                    IsStartupFolder = startupItem.Type == Services.Definitions.StartupItemTypes.StartupPath,
                    Data = startupItem
                };
                // Maps each candidate back to its startup item, so the usage lambda below can find
                // the item's executables.
                byCandidate[candidate] = startupItem;
                candidates.Add(candidate);
            }
            var findings = Services.ScanCategories.UnusedStartupRules.Find(
                candidates,
                c => sources.Decide(sources.ForAny(StartupExes(byCandidate[c]), true, true)),
                path => Services.TrustRating.TrustRatingService.GetTrustRating(path)?.Publisher);
            // A finding is dropped if either its display name or its exe file name without
            // extension matches the ignored list.
            var ignored = Services.Reporsitories.IgnoredPrograms.Names();
            return findings
                .Where(f => !Services.Reporsitories.IgnoredPrograms.MatchesName(ignored, f.Item.Name)
                            && !Services.Reporsitories.IgnoredPrograms.MatchesName(ignored, System.IO.Path.GetFileNameWithoutExtension(f.Item.ExePath ?? "")))
                .Select(f => new ExtraItem { Name = f.Item.Name, Detail = f.Evidence, Data = f })
                .ToList();
        }
    }
}
