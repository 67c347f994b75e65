/*
 * The duplicate finder page of the tune-up group, over the duplicate file scan service it is
 * built with.
 */
using Prism.Mvvm;
using Services.Interfaces.DuplicateFinder;

namespace FennoLin.ViewModels.DuplicateFinder
{
    public class DuplicateFinderViewModel : BindableBase
    {
        public DuplicateFinderViewModel(IDuplicateFileScanService duplicateFileScanService)
        {
            DuplicateFileScanService = duplicateFileScanService;
        }

        public IDuplicateFileScanService DuplicateFileScanService { get; }
    }
}
