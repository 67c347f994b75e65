/*
 * Text has no change notification, so later changes aren't pushed to bindings.
 */
using Prism.Mvvm;
using Prism.Commands;

namespace FennoLin.ViewModels.NewUi.Live
{
    public class LoadingViewModel
    {
        public string Text { get; set; }
    }
}
