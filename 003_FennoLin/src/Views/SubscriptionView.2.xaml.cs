using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionView.xaml
    /// </summary>
    public partial class SubscriptionView : UserControl
    {
        public SubscriptionView()
        {
            InitializeComponent();
        }
    }
}
