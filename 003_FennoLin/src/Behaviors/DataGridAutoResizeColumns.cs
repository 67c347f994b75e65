using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FennoLin.Behaviors
{
	/// <summary>
	/// A behavior that resizes a datagrid upon refresh.
	/// </summary>
	internal static class DataGridAutoResizeColumns
	{
		/// <summary>
		/// The is enabled property
		/// </summary>
		private static readonly DependencyProperty IsEnabledProperty =
			DependencyProperty.RegisterAttached(
				"IsEnabled",
				typeof(bool),
				typeof(DataGridAutoResizeColumns),
				new PropertyMetadata(OnIsEnabledPropertyChanged));

		/// <summary>
		/// Gets a value indicating whether this instance is enabled.
		/// </summary>
		/// <param name="d">The d.</param>
		/// <returns></returns>
		public static bool GetIsEnabled(DataGrid d)
		{
			return (bool)d.GetValue(IsEnabledProperty);
		}

		/// <summary>
		/// Sets whether this instance is enabled.
		/// </summary>
		/// <param name="d">The d.</param>
		/// <param name="value">if set to <c>true</c> [value].</param>
		public static void SetIsEnabled(DataGrid d, bool value)
		{
			d.SetValue(IsEnabledProperty, value);
		}

		/// <summary>
		/// Called when [is enabled property changed].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="args">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
		private static void OnIsEnabledPropertyChanged(
	DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var dataGrid = (DataGrid)sender;

			var isEnabled = (bool)args.NewValue;
			EnableBehavior(dataGrid, isEnabled);
		}

		/// <summary>
		/// Enables the behavior.
		/// </summary>
		/// <param name="dataGrid">The data grid.</param>
		/// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
		private static void EnableBehavior(DataGrid dataGrid, bool isEnabled)
		{
			if (isEnabled)
			{
				dataGrid.TargetUpdated += DataGrid_TargetUpdated;
			}
			else
			{
				dataGrid.TargetUpdated -= DataGrid_TargetUpdated;
			}
		}

		/// <summary>
		/// Data Grid is always the sender.
		/// Retrieve Grid Columns using Linq.
		/// Filter Columns by Star Sized Columns.
		/// Set ActualWidth of Star to 0.
		/// Calling UpdateLayout() forces the ItemsControl (Control that holds the items in the template) to recalculate its size.
		/// Set back the Star Sized Columns.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DataTransferEventArgs"/> instance containing the event data.</param>
		private static void DataGrid_TargetUpdated(object sender, DataTransferEventArgs e)
		{
			var dataGrid = (DataGrid)sender;
			var starColumns = dataGrid.Columns.Where(c => c.Width.IsStar).ToArray();
			Array.ForEach(starColumns, c => c.Width = 0);

			dataGrid.UpdateLayout();

			Array.ForEach(starColumns, c => c.Width = new DataGridLength(1, DataGridLengthUnitType.Star));
		}
	}
}
