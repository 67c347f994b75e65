/*
 * Exposes four dependency properties that let a host show or hide the header, slogan and
 * activation header of the registration view and set the header text; the constructor only loads
 * the markup.
 */
using Services.Localization;
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views
{
    public partial class RegisterView : UserControl
    {
        public RegisterView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The registered name is HeaderVisibility, which is the name bindings and styles must use;
        /// the field name differs.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty =
            DependencyProperty.Register("HeaderVisibility", typeof(Visibility), typeof(RegisterView), new PropertyMetadata(Visibility.Visible));

        public Visibility HeaderVisibility
        {
            get { return (Visibility)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        public static readonly DependencyProperty SloganVisibilityProperty =
            DependencyProperty.Register("SloganVisibility", typeof(Visibility), typeof(RegisterView), new PropertyMetadata(Visibility.Visible));

        public Visibility SloganVisibility
        {
            get { return (Visibility)GetValue(SloganVisibilityProperty); }
            set { SetValue(SloganVisibilityProperty, value); }
        }

        /// <summary>
        /// The default text is looked up once, when the static field is initialized, so it stays in
        /// the language active at that moment.
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register("HeaderText", typeof(string), typeof(RegisterView), new PropertyMetadata(Loc.T("Legacy.ProDownload.Title")));

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        /// <summary>
        /// Unlike the other visibilities, the activation header starts collapsed.
        /// </summary>
        public static readonly DependencyProperty ActivationHeaderVisibilityProperty =
            DependencyProperty.Register("ActivationHeaderVisibility", typeof(Visibility), typeof(RegisterView), new PropertyMetadata(Visibility.Collapsed));

        public Visibility ActivationHeaderVisibility
        {
            get { return (Visibility)GetValue(ActivationHeaderVisibilityProperty); }
            set { SetValue(ActivationHeaderVisibilityProperty, value); }
        }
    }
}
