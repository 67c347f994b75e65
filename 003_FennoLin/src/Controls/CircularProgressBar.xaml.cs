/*
 * Exposes one double, Percentage, as a dependency property so a host can bind, style or animate
 * it; the markup loaded by InitializeComponent supplies the visuals.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for CircularProgressBar.xaml
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            this.InitializeComponent();
        }

        public double Percentage
        {
            get { return (double)this.GetValue(PercentageProperty); }
            set { this.SetValue(PercentageProperty, value); }
        }

        /// <summary>
        /// The default is written as 65.0 because a dependency property's default must match its
        /// registered type, and an int literal would make registration throw.
        /// </summary>
        public static readonly DependencyProperty PercentageProperty =
            DependencyProperty.Register("Percentage", typeof(double), typeof(CircularProgressBar), 
                new PropertyMetadata(65.0));
    }
}
