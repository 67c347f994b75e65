/* Where a Windows repair step is: not started, running, or done. */
namespace Services.WindowsRepair
{
    public enum RepairStepState
    {
        Waiting,
        Running,
        Done
    }
}
