/*
 * Code-behind for the subscription view that only loads its XAML; its behavior comes from the
 * markup and its bindings.
 */
#region

using System.Windows;
using System.Windows.Controls;
using Services.Localization;
using Autofac;
using Prism.Commands;
using Prism.Events;

#endregion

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
