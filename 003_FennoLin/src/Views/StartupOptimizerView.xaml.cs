/*
 * Code-behind for the startup optimizer view: when a tab is picked, it passes that tab's header to
 * the view model to select the matching app view model. The returned value sets the footer
 * padding, which is 20 on each side when a view model is returned and zero when the result is
 * null.
 */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels;


namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for StartupOptimizerView.xaml
    /// </summary>
    public partial class StartupOptimizerView : UserControl
    {
     
        #region Constructors and Destructors
       
        public StartupOptimizerView()
        {
            InitializeComponent();
        }

        #endregion

        private void TabControlApps_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only single selections of a TabItem raised by the tab control itself are handled.
        if (e.Source is TabControl && e.AddedItems.Count == 1 && e.AddedItems[0] is TabItem)
        {
            var headerName = (e.AddedItems[0] as TabItem).Header;
           var result= (DataContext as StartupOptimizerViewModel).SetCurrentAppStartupOptimizerViewModel(headerName);
            if(result==null)
            tabPage.FooterPadding = new Thickness(0);
            else
                tabPage.FooterPadding = new Thickness(20, 20, 20, 20);

        }
    }
    }
}
