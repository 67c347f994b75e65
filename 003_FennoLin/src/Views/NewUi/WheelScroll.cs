/*
 * Adds an attached Enable property that hooks PreviewMouseWheel on an element, finds the first
 * ScrollViewer in its visual tree and moves it by a fixed step per notch. NewOffset does the
 * arithmetic and chooses item or pixel units from CanContentScroll and the element's
 * VirtualizingPanel.ScrollUnit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FennoLin.Views.NewUi
{
    /// <summary>Колесо мыши для списков: при прокрутке по элементам (CanContentScroll) один щелчок
    /// сдвигает ровно 3 строки, при пиксельной прокрутке — 48 px. Вверх/вниз одинаково.
    /// Где двигать уже некуда — не съедаем событие, пусть всплывёт дальше.</summary>
    public static class WheelScroll
    {
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(WheelScroll),
                new PropertyMetadata(false, OnEnableChanged));

        public static bool GetEnable(DependencyObject o) { return (bool)o.GetValue(EnableProperty); }
        public static void SetEnable(DependencyObject o, bool v) { o.SetValue(EnableProperty, v); }

        public const double PixelsPerNotch = 48;

        private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var el = d as UIElement;
            if (el == null) { return; }
            // Unhooking first means setting Enable to true twice still leaves a single handler,
            // and setting it to false removes the handler.
            el.PreviewMouseWheel -= OnWheel;
            if ((bool)e.NewValue) { el.PreviewMouseWheel += OnWheel; }
        }

        private static void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // An event that another handler has already handled is left alone.
            if (e.Handled) { return; }
            var sv = FindScrollViewer(sender as DependencyObject);
            // When no ScrollViewer is found, or it has nothing to scroll, the control's own wheel
            // handling runs.
            if (sv == null || sv.ScrollableHeight <= 0) { return; }
            if (e.Delta > 0 && sv.VerticalOffset <= 0) { return; }
            if (e.Delta < 0 && sv.VerticalOffset >= sv.ScrollableHeight) { return; }
            sv.ScrollToVerticalOffset(NewOffset(sv.VerticalOffset, e.Delta, sv.ScrollableHeight,
                sv.CanContentScroll && !PixelScroll(sender as DependencyObject)));
            e.Handled = true;
        }

        /// <summary>itemUnits = смещение в элементах (CanContentScroll без
        /// VirtualizingPanel.ScrollUnit=Pixel): 3 строки за щелчок. Иначе смещение пиксельное.</summary>
        public static double NewOffset(double current, int delta, double max, bool itemUnits)
        {
            double step = itemUnits ? 3.0 : PixelsPerNotch;
            // Delta comes in units of 120 per notch and is positive upward. Example: current 10,
            // delta -120, item units gives 10 + 3 = 13; current 30, delta 120, pixel units gives
            // 30 - 48 = -18, which is clamped to 0.
            double v = current - (delta / 120.0) * step;
            return System.Math.Max(0, System.Math.Min(max, v));
        }

        private static bool PixelScroll(DependencyObject list)
        {
            // ScrollUnit is read from the element the handler is attached to, not from the
            // ScrollViewer.
            return list != null &&
                VirtualizingPanel.GetScrollUnit(list) == ScrollUnit.Pixel;
        }

        /// <summary>
        /// Depth-first search that returns the root itself when it is a ScrollViewer, and otherwise
        /// the first one found in child order.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root == null) { return null; }
            var sv = root as ScrollViewer;
            if (sv != null) { return sv; }
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var f = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (f != null) { return f; }
            }
            return null;
        }
    }
}
