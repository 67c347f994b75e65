/*
 * Code-behind for a WPF user control; constructing it only loads the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.DuplicateFinder;

namespace FennoLin.Views.DuplicateFinder
{
    /// <summary>
    /// Interaction logic for DuplicateFinderView.xaml
    /// </summary>
    public partial class DuplicateFinderView : UserControl
    {
        public DuplicateFinderView()
        {
            // Generated from the XAML; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
