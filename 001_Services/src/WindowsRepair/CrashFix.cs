/* What a crash row offers: nothing, a driver check (TryRepair), the Windows repair (AllClear), or the program's own repair (RepairApp). */
namespace Services.WindowsRepair
{
    public enum CrashFix
    {
        None,
        TryRepair,
        AllClear,
        RepairApp
    }
}
