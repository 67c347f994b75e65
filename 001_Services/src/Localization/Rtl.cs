/*
 * Right-to-left helpers for windows and message boxes, following the current app language.
 */
using System.Windows;

namespace Services.Localization
{
    public static class Rtl
    {
        /// <summary>Options that mirror a message box for a right-to-left language; None otherwise.</summary>
        public static MessageBoxOptions MessageBoxOptions =>
            Loc.IsRtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

        public static void Apply(FrameworkElement element)
        {
            element.FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
    }
}
