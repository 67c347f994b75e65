/*
 * Exposes an IsActive flag as a dependency property so a host can bind, style or animate the
 * logo's state; the markup loaded by InitializeComponent supplies the visuals.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for FennoLinLogo.xaml
    /// </summary>
    public partial class FennoLinLogo : UserControl
    {
        /// <summary>
        /// The flag starts false, so a logo placed without a binding begins inactive.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
          DependencyProperty.Register("IsActive", typeof(bool), typeof(FennoLinLogo),
              new PropertyMetadata(false));

        public FennoLinLogo()
        {
            this.InitializeComponent();
        }

        public bool IsActive
        {
            get { return (bool)this.GetValue(IsActiveProperty); }
            set { this.SetValue(IsActiveProperty, value); }
        }
    }
}
