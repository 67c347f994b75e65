/*
 * Declares three WPF attached properties, Style, Width and Height, each with a static Get/Set pair
 * so XAML can set them on any DependencyObject and other code can read them back.
 */
using System;
using System.Windows;

namespace FennoLin.Utils
{
    class PathIcon
    {
        /// <summary>
        /// Registered with no metadata, so an element that never set it reads back null.
        /// </summary>
        public static readonly DependencyProperty StyleProperty = DependencyProperty.RegisterAttached("Style", typeof(Style), typeof(PathIcon));

        public static Style GetStyle(DependencyObject d)
        {
            return (Style)d.GetValue(StyleProperty);
        }
        public static void SetStyle(DependencyObject d, Style index)
        {
            d.SetValue(StyleProperty, index);
        }

        /// <summary>
        /// Width and Height get no metadata either, so GetWidth or GetHeight on an unset element
        /// returns 0.0, the default of double.
        /// </summary>
        public static readonly DependencyProperty WidthProperty = DependencyProperty.RegisterAttached("Width", typeof(Double), typeof(PathIcon));

        public static double GetWidth(DependencyObject d)
        {
            return (double)d.GetValue(WidthProperty);
        }
        public static void SetWidth(DependencyObject d, double value)
        {
            d.SetValue(WidthProperty, value);
        }

        public static readonly DependencyProperty HeightProperty = DependencyProperty.RegisterAttached("Height", typeof(Double), typeof(PathIcon));

        public static double GetHeight(DependencyObject d)
        {
            return (double)d.GetValue(HeightProperty);
        }
        public static void SetHeight(DependencyObject d, double value)
        {
            d.SetValue(HeightProperty, value);
        }
    }
}
