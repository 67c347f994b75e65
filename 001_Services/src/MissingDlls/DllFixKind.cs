/* How a missing DLL is put back: by reinstalling the runtime it belongs to, by repairing Windows' own files, or by reinstalling the program. */
namespace Services.MissingDlls
{
    public enum DllFixKind
    {
        Runtime,
        ReadOnlyRepair,
        ReinstallProgram
    }
}
