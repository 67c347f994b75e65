/*
 * Shows the current page in ScreenHost and keeps five sidebar toggle buttons in step with a
 * section name. Setting Screen passes the new value straight into ScreenHost's content through the
 * property-changed callback. Setting ActiveNav checks the matching nav button and unchecks the
 * others. The constructor and OnApplyTemplate both apply the selection again, because a property
 * callback only fires on a change, so the default "scan" would otherwise never check NavScan.
 */
using System.Windows;
using System.Windows.Controls;

using Services.Utils;

namespace FennoLin.Views.NewUi
{
    // The new design's app frame: sidebar navigation + a screen area.
    public partial class AppFrame : UserControl
    {
        public static readonly DependencyProperty ScreenProperty =
            DependencyProperty.Register(
                "Screen", typeof(object), typeof(AppFrame), new PropertyMetadata(null,
                    (d, e) => ((AppFrame)d).ScreenHost.Content = e.NewValue));

        /// <summary>
        /// The active page, as a bare element (a UserControl).
        /// </summary>
        public object Screen
        {
            get => GetValue(ScreenProperty);
            set => SetValue(ScreenProperty, value);
        }

        public AppFrame()
        {
            InitializeComponent();
            SelectNav("scan");
        }

        /// <summary>Which section the nav shows active: scan, optimize, tuneup, secure, options.</summary>
        public static readonly DependencyProperty ActiveNavProperty =
            DependencyProperty.Register(
                "ActiveNav", typeof(string), typeof(AppFrame), new PropertyMetadata(
                    "scan", (d, e) => ((AppFrame)d).SelectNav((string)e.NewValue)));

        public string ActiveNav
        {
            get => (string)GetValue(ActiveNavProperty);
            set => SetValue(ActiveNavProperty, value);
        }

        /// <summary>
        /// Matching is exact and case-sensitive: null, "Scan" or any unknown name leaves all five
        /// buttons unchecked.
        /// </summary>
        void SelectNav(string nav)
        {
            NavScan.IsChecked = nav == "scan";
            NavOptimize.IsChecked = nav == "optimize";
            NavTuneup.IsChecked = nav == "tuneup";
            NavSecure.IsChecked = nav == "secure";
            NavOptions.IsChecked = nav == "options";
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            SelectNav(ActiveNav);
        }
    }
}
