using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FennoLin.Behaviors
{
	/// <summary>
	/// A behavior that forces the selecting item to scroll into view.
	/// </summary>
	/// <remarks>
	/// When the "SelectingItemProperty" changes, we force the DataGrid to update its layout and scroll the selecting item into view.
	/// </remarks>
	public class ScrollSelectingItemIntoViewAttachedProperty
	{
		/// <summary>
		/// The selecting item property
		/// </summary>
		public static readonly DependencyProperty SelectingItemProperty =
			DependencyProperty.RegisterAttached("SelectingItem", typeof(object),
				typeof(ScrollSelectingItemIntoViewAttachedProperty), new PropertyMetadata(null,
					OnSelectingItemChanged));

		/// <summary>
		/// Gets the selecting item.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <returns></returns>
		public static object GetSelectingItem(DependencyObject target)
		{
			return (object)target.GetValue(SelectingItemProperty);
		}

		/// <summary>
		/// Sets the selecting item.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <param name="value">The value.</param>
		public static void SetSelectingItem(DependencyObject target, object value)
		{
			target.SetValue(SelectingItemProperty, value);
		}

		/// <summary>
		/// Called when [selecting item changed].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
		private static void OnSelectingItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var grid = sender as DataGrid;
			if (e.NewValue == null)
			{
				return;
			}
			grid.Dispatcher.BeginInvoke((Action)(() =>
			{
				grid.UpdateLayout();
				grid.ScrollIntoView(e.NewValue, null);
			}), DispatcherPriority.Background);
		}
	}
}
