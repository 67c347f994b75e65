/*
 * Partial code-behind for the registration view that loads its markup and exposes four dependency
 * properties, so a host can set header, slogan, title and activation-header display through
 * bindings or styles. Each CLR property only reads or writes its registered dependency property,
 * and values set from XAML bypass these getters and setters.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for RegisterView.xaml
    /// </summary>
    public partial class RegisterView
    {
        #region Constructors and Destructors
       
        public RegisterView()
        {
            InitializeComponent();
        }

        #endregion


        /// <summary>
        /// Registered under the name HeaderVisibility to match the CLR property below, not the
        /// field name; bindings and XAML use the registered name. The default is Visible.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty = DependencyProperty.Register("HeaderVisibility", typeof(Visibility), typeof(RegisterView),
                                                                                   new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty SloganVisibilityProperty =
            DependencyProperty.Register("SloganVisibility", typeof (Visibility), typeof (RegisterView),
                                        new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Defaults to a fixed title string when no value is supplied.
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register("HeaderText", typeof (string), typeof (RegisterView),
                                        new PropertyMetadata("DraleRel Pro Upgrade"));

        /// <summary>
        /// Unlike the other visibility properties, this one defaults to Collapsed, so the
        /// activation header stays hidden unless it is set.
        /// </summary>
        public static readonly DependencyProperty ActivationHeaderVisibilityProperty =
            DependencyProperty.Register("ActivationHeaderVisibility", typeof (Visibility), typeof (RegisterView),
                                        new PropertyMetadata(Visibility.Collapsed));

        #region Public Properties
       
        public Visibility HeaderVisibility
        {
            get { return (Visibility)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        public Visibility SloganVisibility
        {
            get { return (Visibility) GetValue(SloganVisibilityProperty); }
            set { SetValue(SloganVisibilityProperty, value); }
        }

        public string HeaderText
        {
            get { return (string) GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public Visibility ActivationHeaderVisibility
        {
            get { return (Visibility) GetValue(ActivationHeaderVisibilityProperty); }
            set { SetValue(ActivationHeaderVisibilityProperty, value); }
        }
        #endregion
    }
}
