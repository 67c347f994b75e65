using System;
using System.Collections.Generic;
using System.Linq;
using Services.Reporsitories;
using Services.Usage;
using Xunit;

namespace DraleRel.Tests
{
    public class RepositoryTests
    {
        public RepositoryTests() { TestData.Isolate(); }

        [Fact]
        public void ScanHistoryRecordsScanAndClearOldDataKeepsNewest()
        {
            var repo = new ScanHistoryRepository(null);
            repo.ScanId = "old-" + Guid.NewGuid();
            Assert.Equal(1, repo.AddScanHistoryItem());
            repo.InsertScanHistoryGroupItem("Registry", 5, TimeSpan.FromSeconds(3), "all");
            repo.InsertScanHistoryItems(new List<ScanCleanHistoryItem> { new ScanCleanHistoryItem { Name = "HKCU\\x", Category = "c", RootCategory = "r" } });
            Assert.Equal(1, repo.CurrentScanSetComplete());

            var newest = "new-" + Guid.NewGuid();
            repo.ScanId = newest;
            repo.AddScanHistoryItem();
            repo.UpdateCurrentScannedObjects(42);

            var scan = repo.GetScanHistoryItems().Single(s => s.ScanID == newest);
            Assert.Equal(42u, scan.ScannedObjectCount);
            Assert.True(Math.Abs((scan.StartTime - DateTime.Now).TotalMinutes) < 5);
            Assert.False(scan.IsComplete);

            repo.ClearOldData();
            Assert.Equal(new[] { newest }, repo.GetScanHistoryItems().Select(s => s.ScanID).ToArray());
            Assert.Empty(repo.GetScanHistoryDetailItems());
            Assert.Empty(repo.GetScanHistoryGroupDetailItems());
        }

        [Fact]
        public void CompletingWithoutScanIdChangesNothing()
        {
            var repo = new ScanHistoryRepository(null);
            Assert.Equal(0, repo.CurrentScanSetComplete());
            repo.ScanId = "UNKNOWN";
            Assert.Equal(0, repo.UpdateCurrentScannedObjects(1));
        }

        [Fact]
        public void CleanHistoryStoresItemsAndReturnsThem()
        {
            var repo = new CleanHistroyRepository(null) { ScanId = "clean-" + Guid.NewGuid() };
            repo.InsertCleanItems(new List<ScanCleanHistoryItem>
            {
                new ScanCleanHistoryItem { Type = ScanCleanHistoryItemType.File, Name = "C:\\t | a.tmp", Category = "Temp", RootCategory = "Files" },
                new ScanCleanHistoryItem { Type = ScanCleanHistoryItemType.Registry, Name = "HKCU\\Software\\x" }
            });

            var mine = repo.GetCleanHistory().Where(i => i.ScanId == repo.ScanId).ToList();
            Assert.Equal(2, mine.Count);
            Assert.Equal(ScanCleanHistoryItemType.Registry, mine[1].Type);
            Assert.Equal("Temp", mine[0].Category);
        }

        [Theory]
        [InlineData("  \"C:\\Program Files\\App\\\"  ", "c:\\program files\\app")]
        [InlineData("\"\"", null)]
        [InlineData("", null)]
        public void NormalizePathTrimsQuotesAndTrailingBackslash(string input, string expected)
        {
            Assert.Equal(expected, LastUsedRules.NormalizePath(input));
        }
    }
}
