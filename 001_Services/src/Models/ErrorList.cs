/*
 * The error models of one committed scan result, with whether the commit finished within its time
 * budget and, when it did not, the scan categories that were still unfinished. Any other list of
 * error models counts as complete.
 */
using System.Collections.Generic;
using System.Linq;

namespace Services.Models
{
    public class ErrorList : List<ErrorModel>
    {
        public ErrorList()
        {
        }

        public ErrorList(IEnumerable<ErrorModel> models) : base(models ?? Enumerable.Empty<ErrorModel>())
        {
        }

        public bool IsComplete { get; set; } = true;

        public List<string> Incomplete { get; } = new List<string>();

        /// <summary>The models the results show: those with at least one item.</summary>
        public IEnumerable<ErrorModel> VisibleCategories => this.Where(m => m.Items != null && m.Items.Count > 0);
    }

    public static class ErrorListExtensions
    {
        extension(IEnumerable<ErrorModel> errors)
        {
            public bool IsComplete => !(errors is ErrorList list) || list.IsComplete;

            public IEnumerable<string> Incomplete => (errors as ErrorList)?.Incomplete ?? Enumerable.Empty<string>();
        }
    }
}
