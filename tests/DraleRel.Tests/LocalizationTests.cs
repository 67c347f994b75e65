using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Services.Localization;
using Xunit;

namespace DraleRel.Tests
{
    /* Shares the product's registry key with the licence tests, so the two never run at once. */
    [Collection("ProductRegistry")]
    public class LocalizationTests
    {
        [Fact]
        public void KeyGivesEnglishTextAndMissingKeyGivesItself()
        {
            Assert.Equal("Close", Loc.T("Common.Close"));
            Assert.Equal("Close", Loc.EnglishText("Common.Close"));
            Assert.True(Loc.HasKey("Common.Close"));
            Assert.Equal("No.Such.Key", Loc.T("No.Such.Key"));
            Assert.False(Loc.HasKey("No.Such.Key"));
            Assert.Null(Loc.EnglishText("No.Such.Key"));
        }

        [Fact]
        public void FormatFillsArgumentsInTheLanguageCulture()
        {
            Assert.Equal("Remove Toolbar from Chrome?", Loc.F("Optimize.Startup.Browser.RemoveConfirm", "Toolbar", "Chrome"));
            Assert.Equal("1.5 MB", Loc.Bytes(1536L * 1024));
            Assert.Equal("900 bytes", Loc.Bytes(900));
            Assert.Equal("12,345.7", Loc.N(12345.67, 1));
            Assert.Equal("Mar 12", Loc.MonthDay(new DateTime(2026, 3, 12, 13, 12, 0)));
            Assert.Equal("Mar 12, 1:12 PM", Loc.DateTimeShort(new DateTime(2026, 3, 12, 13, 12, 0)));
        }

        [Fact]
        public void PluralPicksFormByCountAndFillsTheRest()
        {
            Assert.Equal("1 item found", Loc.P("Home.Tray.Found", 1));
            Assert.Equal("1,736 items found", Loc.P("Home.Tray.Found", 1736));
            Assert.Equal("0 items found", Loc.P("Home.Tray.Found", 0L));
            Assert.Equal("Docs and 1 more folder", Loc.P("Scan.Detail.MoreFolders", 1L, "Docs"));
            Assert.Equal("Docs and 4 more folders", Loc.P("Scan.Detail.MoreFolders", 4L, "Docs"));
        }

        [Fact]
        public void ChosenLanguageIsStoredRaisesLanguageChangedAndSurvivesInit()
        {
            var setting = new RegistryLanguageSetting();
            var before = setting.Read();
            int raised = 0;
            Action count = () => raised++;
            Loc.LanguageChanged += count;
            try
            {
                Loc.Choose("en-GB");
                Assert.Equal(1, raised);
                Assert.Equal("en-GB", setting.Read());

                var log = new List<string>();
                Loc.Init(new RegistryLanguageSetting(), log.Add);
                Assert.Equal("en-GB", Loc.OverrideCode);
                Assert.Equal("en", Loc.Language.Code);
                Assert.Contains(log, m => m.Contains("language en (chosen)"));

                // A language without a table of its own shows English.
                Loc.Choose("de");
                Assert.Equal(2, raised);
                Assert.Equal("de", Loc.OverrideCode);
                Assert.Equal("Close", Loc.T("Common.Close"));
                Assert.False(Loc.IsRtl);

                Loc.Choose(null);
                Assert.Null(setting.Read());
                Assert.Null(Loc.OverrideCode);
            }
            finally
            {
                Loc.LanguageChanged -= count;
                setting.Write(before);
                Loc.Init(new RegistryLanguageSetting(), null);
            }
        }

        /* The page's view model holds a WPF image and does not load under Mono; the report it
           builds and the answer whose Message it shows are taken here directly. */
        [Fact]
        public void TranslationReportListsTheScreensStringsAndSendsAFlaggedRowToTheServer()
        {
            var old = TranslationReport.Address;
            // A screen opens and shows its strings; a key no table has is not listed.
            Loc.StartNote();
            Loc.T("Common.Close"); Loc.F("I18nQa.Report.Counter", 3, 2000); Loc.T("No.Such.Key"); Loc.T("Common.Close");
            Assert.Equal(new[] { "Common.Close", "I18nQa.Report.Counter" }, Loc.Noted());
            var data = new FennoLin.ViewModels.TranslationReportData { Lang = "en", Screen = "home" };
            data.Items.Add(new FennoLin.ViewModels.TranslationReportItem { Key = "Common.Close", Text = "Close", Source = "Close", Flagged = true, Suggested = "Shut" });
            try
            {
                using (var server = StandIn.Start(TestData.NewFolder()))
                {
                    TranslationReport.Address = server.BaseAddress + "i18n/v1/report";
                    var sent = TranslationReport.Send(data);
                    var stored = Directory.GetFiles(Path.Combine(server.Folder, "received")).Single();
                    Assert.Contains("\"Key\":\"Common.Close\",\"Text\":\"Close\",\"Source\":\"Close\",\"Flagged\":true,\"Suggested\":\"Shut\"", File.ReadAllText(stored));
                    Assert.True(sent.Ok);
                    Assert.Contains(sent.ReportId.Substring(0, 8), stored);
                    Assert.Equal(Loc.T("I18nQa.Report.Thanks"), sent.Message);

                    // A refusal shows the server's own text.
                    TranslationReport.Address = server.BaseAddress + "getSubscription/fennolin.php";
                    var refused = TranslationReport.Send(data);
                    Assert.Equal(TranslationReport.Outcome.Rejected, refused.Result);
                    Assert.Equal("INVALID", refused.Message);
                    TranslationReport.Address = server.BaseAddress + "i18n/v1/report";
                }
                var unreached = TranslationReport.Send(data);
                Assert.Equal(Loc.T("I18nQa.Report.Unreachable"), unreached.Message);
                Assert.False(unreached.Ok);
            }
            finally { TranslationReport.Address = old; }
        }

        [Fact]
        public void EveryKeyTheCodeUsesIsInTheTable()
        {
            var missing = new SortedSet<string>();
            int checkedKeys = 0;
            foreach (var file in SourceFiles())
            {
                var src = File.ReadAllText(file);
                foreach (Match m in Regex.Matches(src, @"\bLoc\.(?:T|F|P|HasKey)\("))
                    foreach (Match k in Regex.Matches(FirstArgument(src, m.Index + m.Length - 1), "\"([A-Z][A-Za-z0-9_]*(?:\\.[A-Za-z0-9_]+)+)\""))
                        if (++checkedKeys > 0 && Loc.EnglishText(k.Groups[1].Value) == null) missing.Add(k.Groups[1].Value + "  (" + Path.GetFileName(file) + ")");
            }
            Assert.Empty(missing);
            Assert.True(checkedKeys > 1000);
        }

        static IEnumerable<string> SourceFiles()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DraleRel.sln"))) dir = dir.Parent;
            Assert.NotNull(dir);
            return Directory.EnumerateFiles(dir.FullName, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)
                         && !f.Contains(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar));
        }

        // The text of the call's first argument, from the opening parenthesis at open.
        static string FirstArgument(string src, int open)
        {
            int depth = 0;
            bool inString = false;
            for (int i = open; i < src.Length; i++)
            {
                char c = src[i];
                if (inString) { if (c == '\\') i++; else if (c == '"') inString = false; continue; }
                if (c == '"') inString = true;
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0 || c == ',' && depth == 1) return src.Substring(open + 1, i - open - 1);
            }
            return "";
        }
    }
}
