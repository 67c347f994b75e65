namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    using Prism.Mvvm;

    public class CoreUsageViewModel : BindableBase
    {
        private int _id;

        private double _value;

        /// <summary>
        /// Gets or sets an unique number identifying cpu core.
        /// </summary>
        public int Id
        {
            get
            {
                return this._id;
            }
            set
            {
                this.SetProperty(ref this._id, value);
            }
        }

        /// <summary>
        /// Gets or sets percentage of usage for this core.
        /// </summary>
        public double Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this.SetProperty(ref this._value, value);
            }
        }
    }
}
