/*
 * Code-behind for the advanced tools view: when a tool tab is selected, it builds a footer for
 * that tab and records the tab content's data context as the view model's current tool. The footer
 * comes from a DataTemplate in this control's resources, keyed by the content's type name plus
 * "FooterTemplate". With no such template, the footer is cleared and its padding is set to zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FennoLin.ViewModels;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for AdvancedToolsView.xaml
    /// </summary>
    public partial class AdvancedToolsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdvancedToolsView" /> class.
        /// </summary>
        public AdvancedToolsView()
        {
            InitializeComponent();
        }

        private void ToolsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores SelectionChanged events that bubble up from selectors nested inside the
            // tabs.
            if (!(e.Source is TabControl)) return;
            if (e.AddedItems.Count == 0) return;
            LoadFooterView((FrameworkElement)(e.AddedItems[0] as TabItem).Content);
        }

        private void LoadFooterView(FrameworkElement selectedTabItemContent)
        {
            string footerTemplateName = GetFooterTemplateNameFromTabItemContent(selectedTabItemContent);
            // Looks only in this control's own resource dictionary, where a missing key gives
            // null; for example, content of type FileShredderView looks up
            // "FileShredderViewFooterTemplate".
            DataTemplate footerTemplate = Resources[footerTemplateName] as DataTemplate;
            // Content that is not a UserControl leaves both the footer and the current tool
            // unchanged.
            if (!(selectedTabItemContent is UserControl)) return;
            if (footerTemplate != null)
            {
                FrameworkElement footerView = (FrameworkElement) (Resources[footerTemplateName] as DataTemplate).LoadContent();
                if (selectedTabItemContent == fileShredderView)
                {
                    // Bound rather than assigned, so the footer follows later changes to the
                    // shredder view model's ActiveVM.
                    footerView.SetBinding(FrameworkElement.DataContextProperty, new Binding() { Source = fileShredderView, Path = new PropertyPath("DataContext.ActiveVM") });
                }
                else if (selectedTabItemContent == driveShredderView)
                {
                    footerView.SetBinding(FrameworkElement.DataContextProperty, new Binding() { Source = driveShredderView, Path = new PropertyPath("DataContext") });
                }
                else
                {
                    // Other tools get a one-time assignment of the content's data context, which
                    // does not follow later changes.
                    footerView.DataContext = GetFooterViewDataContext(selectedTabItemContent);
                }
                tabPage.Footer = footerView;
                tabPage.FooterPadding = new Thickness(20, 20, 20, 20);
            }
            else
            {
                tabPage.Footer = null;
                tabPage.FooterPadding = new Thickness(0);
            }
            (this.DataContext as AdvancedToolsViewModel).CurrentToolViewModel = selectedTabItemContent.DataContext;
        }

        private string GetFooterTemplateNameFromTabItemContent(FrameworkElement selectedTabItemContent)
        {
            return selectedTabItemContent.GetType().Name + "FooterTemplate";
        }

        private object GetFooterViewDataContext(FrameworkElement selectedTabItemContent)
        {
            return selectedTabItemContent.DataContext;
        }
    }
}
