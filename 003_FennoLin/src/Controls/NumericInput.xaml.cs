/*
 * Provides an integer field bounded by MinValue and MaxValue, which default to 1 and 30.
 * Spin-button handlers move Value by SpinButtonsStep, and text handlers filter what is typed.
 * Keystrokes are screened as they arrive, and a value outside the bounds is reverted when the box
 * loses focus.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for NumericInput.xaml
    /// </summary>
    public partial class NumericInput : UserControl
    {
        public NumericInput()
        {
            this.InitializeComponent();
        }

        public int Value
        {
            get { return (int)this.GetValue(ValueProperty); }
            set { this.SetValue(ValueProperty, value); }
        }

        public int MinValue
        {
            get { return (int)this.GetValue(MinValueProperty); }
            set { this.SetValue(MinValueProperty, value); }
        }

        public int MaxValue
        {
            get { return (int)this.GetValue(MaxValueProperty); }
            set { this.SetValue(MaxValueProperty, value); }
        }

        public int SpinButtonsStep
        {
            get { return (int)this.GetValue(SpinButtonsStepProperty); }
            set { this.SetValue(SpinButtonsStepProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(NumericInput), new PropertyMetadata(1));

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(int), typeof(NumericInput), new PropertyMetadata(1));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(int), typeof(NumericInput), new PropertyMetadata(30));

        public static readonly DependencyProperty SpinButtonsStepProperty =
            DependencyProperty.Register("SpinButtonsStep", typeof(int), typeof(NumericInput), new PropertyMetadata(1));

        #region Event Handlers
        private void Inclement_Click(object sender, RoutedEventArgs e)
        {
            // The value steps only when the whole step fits. With Value 29, step 2 and maximum 30,
            // the result 31 exceeds 30, so Value stays 29 rather than being clamped.
            if (Value < MaxValue && Value + SpinButtonsStep <= MaxValue)
                Value += SpinButtonsStep;
        }

        private void Declement_Click(object sender, RoutedEventArgs e)
        {
            // This mirrors the increment rule: with Value 2, step 2 and minimum 1, the result 0 is
            // below 1, so nothing changes.
            if (Value > MinValue && Value - SpinButtonsStep >= MinValue)
                Value -= SpinButtonsStep;
        }

        /// <summary>
        /// Matches any run of characters other than digits, dots and minus signs; a match marks the
        /// input handled, so it never reaches the text box.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9.-]+");

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = _regex.IsMatch(e.Text);
        }

        private void TextBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            double val = double.MinValue;
            // If parsing fails, TryParse writes 0 into val, so unparsable text counts as 0 and is
            // reverted while the minimum is above 0.
            double.TryParse((sender as TextBox).Text, out val);
            if (val < MinValue || val > MaxValue)
            {
                // Handling this preview event keeps keyboard focus in the box, and the text is
                // reset to the current Value.
                e.Handled = true;
                (sender as TextBox).Text = Value.ToString();
            }
        }
        #endregion
    }
}
