using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FennoLin.ViewModels.NewUi.Screens;
using Prism.Commands;
using Services;
using Services.Rescue;
using Xunit;

namespace DraleRel.Tests
{
    /* The Rescue Center's removed list and "What was removed" of a clean run. */
    public class RescueListsTests
    {
        [Fact]
        public void AnItemOnTheRemovedListIsUndoneByItsId()
        {
            string file = Path.Combine(TestData.NewFolder(), "kept.txt");
            File.WriteAllText(file, "back");
            var rc = new RescueCenter(TestData.NewFolder());
            var tx = rc.Begin("test", "Cleaned");
            tx.KeepFile(file);
            tx.Commit();
            File.Delete(file);

            // The list as the Options screen builds it from the center's entries.
            Func<RemovedItemsViewModel> removedList = () => new RemovedItemsViewModel(
                rc.List().Select(e => (e.Id, e.DisplayTitle, e.DisplayHow, e.WhenUtc, e.Undone, !e.Undone)).ToList(),
                new DelegateCommand<string>(id => rc.Undo(id)), new DelegateCommand<string>(w => { }));
            var row = removedList().Rows.Single();
            Assert.True(row.CanUndo);
            removedList().UndoCommand.Execute(row.Id);

            Assert.Equal("back", File.ReadAllText(file));
            Assert.False(removedList().Rows.Single().CanUndo);
        }

        [Fact]
        public void WhatWasRemovedListsEachLineAndWhyTheRestWasLeft()
        {
            var t = new CleanTally();
            t.Removed("junk", "Temp files", 3, 2048, @"C:\Temp");
            t.Skipped("junk", "Cache", 1, CleanSkipReason.InUse, "Editor");
            t.Skipped("registry", "Run entry", 1, CleanSkipReason.AlreadyClean);

            var vm = RemovedListViewModel.From(t.RemovedLines, t.SkippedLines, k => k.ToUpper(), b => b + " B", r => r.ToString());

            var removed = vm.Removed.Single();
            Assert.Equal("JUNK", removed.Category);
            Assert.Contains("2048 B", removed.Detail);
            // Already gone is no thing left: only the one in use stays, its note after its reason.
            Assert.Equal("InUse: Editor", vm.NotRemoved.Single().Detail);
        }
    }
}
