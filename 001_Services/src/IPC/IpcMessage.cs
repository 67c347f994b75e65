/* What a second start of the main program asks the running copy to do over the local pipe. */
namespace Services.IPC
{
    public enum IpcMessage
    {
        Nothing,
        ShowMainWindow,
        ShowScreen,
        ScanOptionClicked,
        TuneUpStartup,
        ShredFile,
        ScanFolder,
        ShredderClicked
    }
}
