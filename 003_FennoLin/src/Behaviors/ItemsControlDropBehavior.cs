using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace FennoLin.Behaviors
{
	/// <summary>
	/// A behavior that takes an ItemsControl and makes it act as a drop target.
	/// </summary>
	/// <seealso cref="System.Windows.Interactivity.Behavior{System.Windows.Controls.ItemsControl}" />
	public class ItemsControlDropBehavior : Behavior<ItemsControl>
	{
		/// <summary>
		/// The drop items property
		/// </summary>
		public static readonly DependencyProperty DropItemsProperty =
			DependencyProperty.Register(
				nameof(DropItems),
				typeof(ICommand),
				typeof(ItemsControlDropBehavior));

		/// <summary>
		/// Called after the behavior is attached to an AssociatedObject.
		/// </summary>
		/// <remarks>
		/// Override this to hook up functionality to the AssociatedObject.
		/// </remarks>
		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.AllowDrop = true;
			AssociatedObject.DragEnter += AssociatedObject_DragEnter;
			AssociatedObject.DragOver += AssociatedObject_DragOver;
			AssociatedObject.DragLeave += AssociatedObject_DragLeave;
			AssociatedObject.Drop += AssociatedObject_Drop;
		}

		/// <summary>
		/// Called when the behavior is being detached from its AssociatedObject, but before it has actually occurred.
		/// </summary>
		/// <remarks>
		/// Override this to unhook functionality from the AssociatedObject.
		/// </remarks>
		protected override void OnDetaching()
		{
			AssociatedObject.DragEnter -= AssociatedObject_DragEnter;
			AssociatedObject.DragOver -= AssociatedObject_DragOver;
			AssociatedObject.DragLeave -= AssociatedObject_DragLeave;
			AssociatedObject.Drop -= AssociatedObject_Drop;

			base.OnDetaching();
		}

		/// <summary>
		/// Gets or sets the command to execute when items are dropped.
		/// </summary>
		/// <value>
		/// The drop items.
		/// </value>
		public ICommand DropItems
		{
			get { return (ICommand)GetValue(DropItemsProperty); }
			set { SetValue(DropItemsProperty, value); }
		}

		/// <summary>
		/// Associateds the object drop.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DragEventArgs" /> instance containing the event data.</param>
		private void AssociatedObject_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				var items = e.Data.GetData(DataFormats.FileDrop) as IEnumerable<string>;
				if (DropItems.CanExecute(items))
				{
					DropItems.Execute(items);
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Associateds the object drag leave.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DragEventArgs" /> instance containing the event data.</param>
		private void AssociatedObject_DragLeave(object sender, DragEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Associateds the object drag over.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DragEventArgs" /> instance containing the event data.</param>
		private void AssociatedObject_DragOver(object sender, DragEventArgs e)
		{
			SetDragDropEffects(e);
			e.Handled = true;
		}

		/// <summary>
		/// Associateds the object drag enter.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DragEventArgs" /> instance containing the event data.</param>
		private void AssociatedObject_DragEnter(object sender, DragEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Sets the drag drop effects.
		/// </summary>
		/// <param name="e">The <see cref="DragEventArgs" /> instance containing the event data.</param>
		private void SetDragDropEffects(DragEventArgs e)
		{
			e.Effects = DragDropEffects.None;
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.Copy;
			}
		}
	}
}
