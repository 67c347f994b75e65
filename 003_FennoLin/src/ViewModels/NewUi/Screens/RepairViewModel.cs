/*
 * The Windows Repair screen: the repair steps with their state, the recent crashes grouped with
 * the action each offers, and the commands the controller wires.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.WindowsRepair;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class RepairViewModel : BindableBase
    {
        public List<RepairCheck> Checks { get; } = new List<RepairCheck>();
        public List<CrashRow> Crashes { get; set; } = new List<CrashRow>();
        private string _crashesNote;
        public string CrashesNote { get { return _crashesNote; } set { SetProperty(ref _crashesNote, value); } }
        public ICommand BackCommand { get; set; }
        public ICommand RepairCommand { get; set; }
        public DelegateCommand<CrashRow> CrashActionCommand { get; set; }
    }
}
