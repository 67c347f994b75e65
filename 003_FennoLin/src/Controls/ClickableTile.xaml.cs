/*
 * Gives a clickable tile its data as dependency properties, so a host can bind or style each one:
 * three text values, a command with a parameter to pass to it, a running flag and a checkbox
 * opacity. The class holds no logic of its own. InitializeComponent loads the markup, and the
 * values take effect only through whatever binds to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for ClickableTile.xaml
    /// </summary>
    public partial class ClickableTile : UserControl
    {
        public static readonly DependencyProperty ClickCommandProperty =
            DependencyProperty.Register("ClickCommand", typeof(ICommand), typeof(ClickableTile), 
                new PropertyMetadata(null));
        /// <summary>
        /// The text defaults are empty strings rather than null, so the getters return null only if
        /// a caller or binding sets null explicitly.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register("TitleText", typeof(string), typeof(ClickableTile), 
                new PropertyMetadata(""));
        public static readonly DependencyProperty SubtitleTextProperty =
            DependencyProperty.Register("SubtitleText", typeof(string), typeof(ClickableTile), 
                new PropertyMetadata(""));
        public static readonly DependencyProperty DescriptionTextProperty =
            DependencyProperty.Register("DescriptionText", typeof(string), typeof(ClickableTile), 
                new PropertyMetadata(""));
        /// <summary>
        /// Typed as object, so any value, including null, is accepted without a cast.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(ClickableTile), 
                new PropertyMetadata(null));
        /// <summary>
        /// IsRunning starts false and nothing in this class changes it; only an outside setter or
        /// binding does.
        /// </summary>
        public static readonly DependencyProperty IsRunningProperty =
            DependencyProperty.Register("IsRunning", typeof(bool), typeof(ClickableTile), 
                new PropertyMetadata(false));
        /// <summary>
        /// A default of 1.0 means fully opaque, and it is written as a double literal because the
        /// default must match the registered type.
        /// </summary>
        public static readonly DependencyProperty CheckboxOpacityProperty =
          DependencyProperty.Register("CheckboxOpacity", typeof(double), typeof(ClickableTile),
              new PropertyMetadata(1.0));

        public ClickableTile()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The CLR wrappers only forward to GetValue and SetValue. Bindings, styles and animations
        /// write the dependency property directly without calling these setters, so any logic added
        /// here would be skipped.
        /// </summary>
        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public string SubtitleText
        {
            get { return (string)GetValue(SubtitleTextProperty); }
            set { SetValue(SubtitleTextProperty, value); }
        }

        public string DescriptionText
        {
            get { return (string)GetValue(DescriptionTextProperty); }
            set { SetValue(DescriptionTextProperty, value); }
        }
        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }
        public bool IsRunning
        {
            get { return (bool)GetValue(IsRunningProperty); }
            set { SetValue(IsRunningProperty, value); }
        }
        public double CheckboxOpacity
        {
            get { return (double)GetValue(CheckboxOpacityProperty); }
            set { SetValue(CheckboxOpacityProperty, value); }
        }
    }
}
