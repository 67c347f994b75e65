/*
 * Holds one core's usage reading as an Id and Value pair that raise change notifications when set,
 * so a bound list item updates in place.
 */
using Prism.Mvvm;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class CoreUsageViewModel : BindableBase
    {
        private int _id;
        private double _value;
        public int Id
        {
            get { return _id; }
            set { SetProperty(ref _id, value); }
        }
        public double Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }
    }
}
