using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    public class ScanCommitTests
    {
        static readonly List<IFix> Found = new List<IFix>
        {
            new FileFix(ErrorTypes.LeftoverFile, "a.tmp", "C:\\x", "Leftover File", "", 1, 10, false),
            new FileFix(ErrorTypes.LeftoverFile, "b.tmp", "C:\\x", "Leftover File", "", 1, 20, false),
        };

        [Fact]
        public void Commit_hands_the_found_errors_to_the_callback_and_is_complete()
        {
            var collector = new ErrorCollector(() => Found, () => new[] { "special" });
            List<string> shown = null;

            IEnumerable<ErrorModel> errors = collector.TryCommitDirect(a => { a(); return Task.CompletedTask; },
                list => shown = list.VisibleCategories.Select(m => m.Category).ToList(), CancellationToken.None, 1000);

            Assert.Equal(new[] { "Leftover File" }, shown);
            Assert.Equal(2, errors.Single().Items.Count);
            Assert.True(errors.IsComplete);
            Assert.Empty(errors.Incomplete);
        }

        [Fact]
        public void Commit_past_its_budget_keeps_the_findings_and_names_the_unfinished_categories()
        {
            var collector = new ErrorCollector(() => Found, () => new[] { "special" });
            var never = new TaskCompletionSource<bool>();

            IEnumerable<ErrorModel> errors = collector.TryCommitDirect(a => never.Task, list => { }, CancellationToken.None, 50);

            Assert.Equal(2, errors.Single().Items.Count);
            Assert.False(errors.IsComplete);
            Assert.Equal(new[] { "special" }, errors.Incomplete);
            Assert.True(new List<ErrorModel>().IsComplete);
        }
    }
}
