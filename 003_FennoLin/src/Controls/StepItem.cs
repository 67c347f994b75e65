/*
 * Attached ItemIndex property, defaulting to -1, that StepControl sets to each step container's
 * one-based position for templates to read.
 */
using System.Windows;

namespace FennoLin.Controls
{
    public class StepItem
    {
        public static readonly DependencyProperty ItemIndexProperty = DependencyProperty.RegisterAttached("ItemIndex", typeof(int), typeof(StepItem), new PropertyMetadata(-1));

        public static int GetItemIndex(DependencyObject d)
        {
            return (int)d.GetValue(ItemIndexProperty);
        }

        public static void SetItemIndex(DependencyObject d, int index)
        {
            d.SetValue(ItemIndexProperty, index);
        }
    }
}
