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
