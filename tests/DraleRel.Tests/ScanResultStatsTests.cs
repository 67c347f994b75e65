/* The spyware lookup's hash cache, and the clean results tab's count of removed items. */
using System;
using System.Collections.Generic;
using System.IO;
using FennoLin.ViewModels;
using Services.Models;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    public class ScanResultStatsTests
    {
        [Fact]
        public void A_file_unchanged_in_size_and_time_keeps_its_hash_until_the_cache_is_cleared()
        {
            var file = Path.Combine(TestData.NewFolder(), "a.exe");
            var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.WriteAllText(file, "aaaa");
            File.SetLastWriteTimeUtc(file, when);
            var first = FileHashes.Sha256(file);
            // Same length, same write time: the cached hash is kept.
            File.WriteAllText(file, "bbbb");
            File.SetLastWriteTimeUtc(file, when);
            Assert.Equal(first, FileHashes.Sha256(file));
            FileHashes.ClearCache();
            var second = FileHashes.Sha256(file);
            Assert.NotEqual(first, second);
            // A change of size is seen without clearing.
            File.WriteAllText(file, "ccccc");
            Assert.NotEqual(second, FileHashes.Sha256(file));
        }

        [Fact]
        public void The_clean_results_count_the_removed_items_by_category()
        {
            var errors = new List<ErrorModel>
            {
                new ErrorModel { Items = new List<IErrorItem>
                {
                    new FileErrorItem { Category = "Temp", ShouldFix = true, ItemState = FixItemEntryState.Fixed },
                    new FileErrorItem { Category = "Temp", ShouldFix = true, ItemState = FixItemEntryState.Locked },
                    new FileErrorItem { Category = "Logs", ShouldFix = false },
                } },
            };
            var results = new CleanResultsViewModel(() => errors);
            results.UpdateCleanStat();
            var row = Assert.Single(results.Rows);
            Assert.Equal("Temp", row.Category);
            Assert.Equal(1, row.Locations);
        }
    }
}

namespace DraleRel.Tests
{
    using System.Linq;
    using FennoLin.ViewModels.NewUi.Screens;

    public class ResultsPageTests
    {
        [Fact]
        public void Engine_results_become_rows_whose_ticks_drive_the_page_numbers()
        {
            // What the engine found: three junk files and two registry keys, grouped by row key.
            var found = new Dictionary<string, List<IErrorItem>>
            {
                { "junk", Enumerable.Range(0, 3).Select(i => (IErrorItem)new FileErrorItem { Category = "Temp", ShouldFix = true }).ToList() },
                { "registry", Enumerable.Range(0, 2).Select(i => (IErrorItem)new FileErrorItem { Category = "Keys", ShouldFix = true }).ToList() },
            };
            var page = new ResultsViewModel();
            foreach (var k in found.Keys) page.Categories.Add(new ResultRow { Data = k, Name = k, State = ResultRowState.Found, IsChecked = true });
            page.UseNumbers(r => new ResultRows.RowNumbers
            {
                State = r.State, Checked = r.IsChecked, Selectable = true,
                Shown = found[r.Data].Count, Selected = r.IsChecked ? found[r.Data].Count(i => i.ShouldFix) : 0,
            }, b => b + " B", null);
            Assert.True(page.HasSelection);
            Assert.Equal(2, page.ReadyRows.Count);
            page.Categories.First(r => r.Data == "junk").IsChecked = false;
            page.Categories.First(r => r.Data == "registry").IsChecked = false;
            page.Size(false, false);
            page.LoadPage();
            Assert.False(page.HasSelection);
        }
    }
}
