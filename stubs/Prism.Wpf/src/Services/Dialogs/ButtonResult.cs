/*
 * Stand-in for the Prism.Wpf package (Prism.Services.Dialogs), a namespace ScanRepairViewModel.StartScan.cs
 * imports (as Prism.Services): the button a dialog was closed with.
 */
namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No
    }
}
