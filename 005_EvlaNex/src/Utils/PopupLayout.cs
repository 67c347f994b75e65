/*
 * Grows a popup window when its content, measured at the window's width with no height limit,
 * needs more height than the window has.
 */
using System;
using System.Windows;

namespace EvlaNex.Utils
{
    /// <summary>
    /// keeps the popup content from getting cut off by Windows display scaling.
    /// the window height is fixed in xaml, with the DPI scaling on the content
    /// the measured height can be a little taller than it, the bottom then goes
    /// missing without any scrollbar.
    /// </summary>
    public static class PopupLayout
    {
        /// <summary>Natural content height for the current width, null if unknown</summary>
        public static double? DesiredHeight(Window w)
        {
            if (w == null || !(w.Content is UIElement content)
                || double.IsNaN(w.Width) || double.IsNaN(w.Height))
                return null;
            // Measuring with infinite height gives the content's natural height at this width
            // instead of the height the window allows.
            content.Measure(new Size(w.Width, double.PositiveInfinity));
            double h = content.DesiredSize.Height;
            // Invalidating afterwards makes the next layout pass measure again with the window's
            // real size rather than keep this unconstrained result.
            content.InvalidateMeasure();
            return h > 0 ? h : (double?)null;
        }

        /// <summary>Grow the window if the content needs more room</summary>
        public static void FitHeight(Window w)
        {
            try
            {
                double? desired = DesiredHeight(w);
                // The 0.5 tolerance ignores rounding differences, so a window is only resized for
                // a real shortfall.
                if (!desired.HasValue || desired.Value <= w.Height + 0.5) return;
                double area = SystemParameters.WorkArea.Height;
                // The height is capped at the work area height, which is trusted only when above
                // 100. Example: a window of height 600 with desired height 612.3 on a 1040-high
                // work area becomes 613. With desired height 1200 it becomes 1040.
                w.Height = Math.Ceiling(Math.Min(desired.Value, area > 100 ? area : desired.Value));
            }
            catch (Exception) { }
        }
    }
}
