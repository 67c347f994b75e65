using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace FennoLin.Behaviors
{
	/// <summary>
	/// A behavior that sorts the columns whenever the datasource is updated.
	/// </summary>
	/// <seealso cref="System.Windows.Interactivity.Behavior{System.Windows.Controls.DataGrid}" />
	public class DataGridRefreshSortBehavior : Behavior<DataGrid>
	{
		/// <summary>
		/// Called after the behavior is attached to an AssociatedObject.
		/// </summary>
		/// <remarks>
		/// Override this to hook up functionality to the AssociatedObject.
		/// </remarks>
		protected override void OnAttached()
		{
			base.OnAttached();
			var itemsSourceProperty = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
			itemsSourceProperty?.AddValueChanged(AssociatedObject, ItemsSourceChanged);
		}

		/// <summary>
		/// Called when the behavior is being detached from its AssociatedObject, but before it has actually occurred.
		/// </summary>
		/// <remarks>
		/// Override this to unhook functionality from the AssociatedObject.
		/// </remarks>
		protected override void OnDetaching()
		{
			base.OnDetaching();
			var itemsSourceProperty = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
			itemsSourceProperty?.RemoveValueChanged(AssociatedObject, ItemsSourceChanged);
		}

		/// <summary>
		/// Items the source changed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
		private void ItemsSourceChanged(object sender, System.EventArgs e)
		{
			if (AssociatedObject.Columns.Count == 0)
				return;
			var column = AssociatedObject.Columns[0];
			column.SortDirection = ListSortDirection.Ascending;
			if (!string.IsNullOrEmpty(column.SortMemberPath))
			{
				AssociatedObject.Items.SortDescriptions.Clear();
				AssociatedObject.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, ListSortDirection.Ascending));
			}
		}
	}
}
