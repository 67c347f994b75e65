/*
 * Which command of a program's entry runs: its uninstaller, its modify or its repair.
 */
namespace Services.Uninstaller
{
    public enum Operation
    {
        Uninstall,
        Modify,
        Repair
    }
}
