/* Puts an element over a whole grid: every row and every column, on top of what is already there. */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FennoLin
{
    public static class GridExtensions
    {
        public static void AddSpanChild(this Grid grid, FrameworkElement child)
        {
            Grid.SetRow(child, 0);
            Grid.SetColumn(child, 0);
            Grid.SetRowSpan(child, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(child, Math.Max(1, grid.ColumnDefinitions.Count));
            grid.Children.Add(child);
        }
    }
}
