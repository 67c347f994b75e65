/*
 * Home-screen tile user control that exposes a header, three lines of text and an icon brush as
 * dependency properties. The XAML layout binds to these properties, and each tile instance sets
 * its own values. The constructor only loads the XAML through InitializeComponent, and the control
 * has no other behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for HomeNavigationItem.xaml
    /// </summary>
    public partial class HomeNavigationItem : UserControl
    {
        #region Dependency properties

        /// <summary>
        /// All text properties default to an empty string rather than null, so bound text elements
        /// show nothing until a value is set.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(HomeNavigationItem),
                                                                       new PropertyMetadata(""));
        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// This is the first of three independent body lines, each defaulting to empty.
        /// </summary>
        public static readonly DependencyProperty TextLineOneProperty = DependencyProperty.Register("TextLineOne", typeof(string), typeof(HomeNavigationItem),
                                                                       new PropertyMetadata(""));
        public string TextLineOne
        {
            get { return (string)GetValue(TextLineOneProperty); }
            set { SetValue(TextLineOneProperty, value); }
        }

        public static readonly DependencyProperty TextLineTwoProperty = DependencyProperty.Register("TextLineTwo", typeof(string), typeof(HomeNavigationItem),
                                                                       new PropertyMetadata(""));
        public string TextLineTwo
        {
            get { return (string)GetValue(TextLineTwoProperty); }
            set { SetValue(TextLineTwoProperty, value); }
        }

        /// <summary>
        /// Like the other lines, this one has no change callback, so updates reach the view only
        /// through bindings.
        /// </summary>
        public static readonly DependencyProperty TextLineThreeProperty = DependencyProperty.Register("TextLineThree", typeof(string), typeof(HomeNavigationItem),
                                                                       new PropertyMetadata(""));
        public string TextLineThree
        {
            get { return (string)GetValue(TextLineThreeProperty); }
            set { SetValue(TextLineThreeProperty, value); }
        }

        /// <summary>
        /// Defaults to null when no brush is supplied.
        /// </summary>
        public static readonly DependencyProperty IconBackgroundImageBrushProperty = DependencyProperty.Register("IconBackgroundImageBrush", typeof(ImageBrush), typeof(HomeNavigationItem),
                                                                       new PropertyMetadata(null));
        public ImageBrush IconBackgroundImageBrush
        {
            get { return (ImageBrush)GetValue(IconBackgroundImageBrushProperty); }
            set { SetValue(IconBackgroundImageBrushProperty, value); }
        }

        #endregion

        /// <summary>
        /// InitializeComponent must run before the tile is used so that the named elements from the
        /// XAML exist.
        /// </summary>
        public HomeNavigationItem()
        {
            InitializeComponent();
        }
    }
}
