/*
 * Pairs an uninstall operation type value with a string key.
 */
using Services.Uninstaller;

namespace FennoLin.ViewModels.Uninstall
{
    public class UninstallType
    {
        public UninstallOperationType Value { get; set; }
        public string Key { get; set; }
    }
}
