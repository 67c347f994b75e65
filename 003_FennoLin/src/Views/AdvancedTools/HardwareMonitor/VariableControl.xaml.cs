/*
 * Reusable control exposing a header string and any sequence of variables as bindable dependency
 * properties, which its XAML markup presents.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for VariableControl.xaml
    /// </summary>
    public partial class VariableControl : UserControl
    {
        /// <summary>
        /// Both properties default to null, so the control shows nothing until the owner binds or
        /// sets them.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(VariableControl), new PropertyMetadata(null));
        public static readonly DependencyProperty VariablesProperty = DependencyProperty.Register("Variables", typeof(IEnumerable), typeof(VariableControl), new PropertyMetadata(null));

        public VariableControl()
        {
            InitializeComponent();
        }

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Typed as IEnumerable so any collection binds; the view updates on item changes only if
        /// that collection raises change notifications.
        /// </summary>
        public IEnumerable Variables
        {
            get { return (IEnumerable)GetValue(VariablesProperty); }
            set { SetValue(VariablesProperty, value); }
        }
    }
}
