/*
 * Declares two attached brush properties with no default value, change handling or inheritance;
 * they only store brushes for templates or triggers to read back. Setting them on a button has no
 * visible effect unless its template binds to them.
 */
using System.Windows;
using System.Windows.Media;

namespace FennoLin.Views.NewUi.Controls
{
    // Attached hover / pressed backgrounds for button templates.
    public static class Btn
    {
        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.RegisterAttached("HoverBackground", typeof(Brush), typeof(Btn),
                new FrameworkPropertyMetadata());

        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.RegisterAttached("PressedBackground", typeof(Brush), typeof(Btn),
                new FrameworkPropertyMetadata());

        /// <summary>
        /// The Get and Set pairs let XAML use attached syntax such as Btn.HoverBackground on any
        /// element.
        /// </summary>
        public static Brush GetHoverBackground(DependencyObject o) => (Brush)o.GetValue(HoverBackgroundProperty);
        public static void SetHoverBackground(DependencyObject o, Brush v) => o.SetValue(HoverBackgroundProperty, v);

        public static Brush GetPressedBackground(DependencyObject o) => (Brush)o.GetValue(PressedBackgroundProperty);
        public static void SetPressedBackground(DependencyObject o, Brush v) => o.SetValue(PressedBackgroundProperty, v);
    }
}
