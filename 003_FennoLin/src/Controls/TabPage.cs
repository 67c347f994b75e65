/*
 * Content control for a tab page that adds a footer area. Footer and the content's vertical scroll
 * bar visibility are dependency properties, with scroll bar visibility defaulting to Auto. Footer
 * padding and footer background are plain properties that raise PropertyChanged. The static
 * constructor registers the dependency properties and points the default style key at TabPage, so
 * the page's look comes from a style keyed by this type.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FennoLin.Controls
{
    public class TabPage : ContentControl, INotifyPropertyChanged
    {
        public static DependencyProperty FooterProperty;
        public static DependencyProperty ContentVerticalScrollBarVisibilityProperty;

        public object Footer
        {
            get
            {
                return GetValue(FooterProperty);
            }
            set
            {
                SetValue(FooterProperty, value);
            }
        }

        public ScrollBarVisibility ContentVerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility) GetValue(ContentVerticalScrollBarVisibilityProperty); }
            set { SetValue(ContentVerticalScrollBarVisibilityProperty, value); }
        }

        static TabPage()
        {
            FooterProperty = DependencyProperty.Register("Footer", typeof(object), typeof(TabPage));
            ContentVerticalScrollBarVisibilityProperty = DependencyProperty.Register("ContentVerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(TabPage), new PropertyMetadata(ScrollBarVisibility.Auto));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TabPage), new FrameworkPropertyMetadata(typeof(TabPage)));
        }

        private Thickness footerPadding;
        /// <summary>
        /// As a plain property, this can be the source of a binding but not the target of a binding
        /// or a style setter. Changes reach bindings through PropertyChanged.
        /// </summary>
        public Thickness FooterPadding
        {
            get { return footerPadding; }
            set
            {
                footerPadding = value;
                OnPropertyChanged("FooterPadding");
            }
        }

        private Brush footerBackground;
        public Brush FooterBackground
        {
            get { return footerBackground; }
            set
            {
                footerBackground = value;
                OnPropertyChanged("FooterBackground");
            }
        }

        public TabPage()
        {
            // Default padding is 35 on the left and right and 20 on the top and bottom.
            FooterPadding = new Thickness(35, 20, 35, 20);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Nothing is raised when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
