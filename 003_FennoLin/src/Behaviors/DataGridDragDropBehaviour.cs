/*
 * Lets a data grid start a move drag of a bound item list when the user holds Alt, presses the
 * left button and moves the pointer. It also runs a bound command when something is dropped on the
 * grid. The handlers share clickPoint: Alt plus a press sets it, releasing the button clears it,
 * and a large enough move while it is set starts the drag and clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace FennoLin.Behaviors
{
    public class DataGridDragDropBehaviour : Behavior<DataGrid>
    {
        /// <summary>
        /// The list handed to the drag is this whole property value, not the rows under the
        /// pointer.
        /// </summary>
        public static readonly DependencyProperty DragSourceItemsProperty =
           DependencyProperty.Register("DragSourceItems", typeof(IList<Object>), typeof(DataGridDragDropBehaviour), new FrameworkPropertyMetadata(null));

        public IList<Object> DragSourceItems
        {
            get { return (IList<Object>)GetValue(DragSourceItemsProperty); }
            set { SetValue(DragSourceItemsProperty, value); }
        }

        public static readonly DependencyProperty DropCommandProperty =
            DependencyProperty.Register("DropCommand", typeof(ICommand), typeof(DataGridDragDropBehaviour), new FrameworkPropertyMetadata(null));

        public ICommand DropCommand
        {
            get { return (ICommand)GetValue(DropCommandProperty); }
            set { SetValue(DropCommandProperty, value); }
        }

        public static readonly DependencyProperty DropCommandParameterProperty =
            DependencyProperty.Register("DropCommandParameter", typeof(Object), typeof(DataGridDragDropBehaviour), new FrameworkPropertyMetadata(null));

        public Object DropCommandParameter
        {
            get { return GetValue(DropCommandParameterProperty); }
            set { SetValue(DropCommandParameterProperty, value); }
        }

        /// <summary>
        /// Holds the press position relative to the grid, and is null when no Alt drag is pending.
        /// </summary>
        private Point? clickPoint;

        protected override void OnAttached()
        {
            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp += AssociatedObject_PreviewMouseLeftButtonUp;
            AssociatedObject.PreviewMouseMove += AssociatedObject_PreviewMouseMove;
            AssociatedObject.Drop += AssociatedObject_Drop;

            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp -= AssociatedObject_PreviewMouseLeftButtonUp;
            AssociatedObject.PreviewMouseMove -= AssociatedObject_PreviewMouseMove;
            AssociatedObject.Drop -= AssociatedObject_Drop;

            base.OnDetaching();
        }

        private void AssociatedObject_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                clickPoint = e.GetPosition(sender as DataGrid);
                // Marking the press as handled keeps the grid's own handlers from acting on it as
                // an ordinary click.
                e.Handled = true;
            }
        }

        private void AssociatedObject_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            clickPoint = null;
        }

        private void AssociatedObject_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (clickPoint.HasValue)
            {
                var currentPosition = e.GetPosition(sender as DataGrid);
                // A move of more than 10 units on either axis starts the drag. For example, a
                // press at (100,50) moved to (105,62) starts it, because the Y change is 12.
                if (Math.Abs(clickPoint.Value.X - currentPosition.X) > 10 || Math.Abs(clickPoint.Value.Y - currentPosition.Y) > 10)
                {
                    // DoDragDrop blocks until the drag ends, so clickPoint is cleared afterwards
                    // and later moves do not start a second drag.
                    DragDrop.DoDragDrop(AssociatedObject, DragSourceItems, DragDropEffects.Move);
                    clickPoint = null;
                }
            }
        }

        private void AssociatedObject_Drop(object sender, DragEventArgs e)
        {
            // The drop data is not read, and the command always receives DropCommandParameter.
            if (DropCommand != null)
            {
                DropCommand.Execute(DropCommandParameter);
            }
        }
    }
}
