/*
 * Reusable tile control exposing a header, an icon style and a list of detail strings as bindable
 * dependency properties for its XAML template, and swallowing left-button presses inside it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for OverviewItem.xaml
    /// </summary>
    public partial class OverviewItem : UserControl
    {
        /// <summary>
        /// Registered as dependency properties so callers can bind them in XAML; Header defaults to
        /// an empty string, the other two to null.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(OverviewItem), new PropertyMetadata(""));
        public static readonly DependencyProperty IconStyleProperty = DependencyProperty.Register("IconStyle", typeof(Style), typeof(OverviewItem), new PropertyMetadata(null));
        /// <summary>
        /// With a null default, each item shows no details until a collection is supplied.
        /// </summary>
        public static readonly DependencyProperty DetailsListProperty = DependencyProperty.Register("DetailsList", typeof(ObservableCollection<string>), typeof(OverviewItem), new PropertyMetadata(null));

        public OverviewItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// XAML bindings call GetValue and SetValue directly, so any logic added to these wrappers
        /// would be skipped.
        /// </summary>
        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public Style IconStyle
        {
            get { return (Style)GetValue(IconStyleProperty); }
            set { SetValue(IconStyleProperty, value); }
        }

        public ObservableCollection<string> DetailsList
        {
            get { return (ObservableCollection<string>)GetValue(DetailsListProperty); }
            set { SetValue(DetailsListProperty, value); }
        }

        private void root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the tunnelling press handled also marks the paired bubbling event handled,
            // so child elements never get the click.
            e.Handled = true;
        }
    }
}
