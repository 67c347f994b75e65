/*
 * Clickable progress strip that lays out its items in a Grid panel, one column per step. It colors
 * each step by comparing the step's position with CurrentIndex. Each container is styled once it
 * has loaded, and every container is styled again whenever CurrentIndex changes. Both paths go
 * through UpdateItem, which also sets the container's column. A click is mapped back to a step
 * through that column and raised as ItemClick, and ItemLoaded reports each styled container with
 * its index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FennoLin.Utils;

namespace FennoLin.Controls
{
    class StepControl : ItemsControl
    {
        #region CurrentIndex Property
        
        /// <summary>
        /// Defaults to -1, meaning no step is active. The change callback restyles every generated
        /// container.
        /// </summary>
        public static DependencyProperty CurrentIndexProperty = DependencyProperty.Register("CurrentIndex", typeof (int), typeof (StepControl), new PropertyMetadata(-1, (d, e) => (d as StepControl).UpdateItems()));

        public int CurrentIndex
        {
            get { return (int)GetValue(CurrentIndexProperty); }
            set { SetValue(CurrentIndexProperty, value); }
        }

        #endregion

        public event EventHandler<int> ItemClick;
        public event EventHandler<Tuple<int, FrameworkElement>> ItemLoaded;

        public StepControl()
        {
            Loaded += StepControl_Loaded;
        }
        
        /// <summary>
        /// The items panel must be a Grid because steps are placed by Grid column. If the panel is
        /// not a Grid, or the presenter is missing, no columns are added.
        /// </summary>
        void StepControl_Loaded(object sender, RoutedEventArgs e)
        {
            var itemsPresenter = VisualTreeHelperEx.FindChild<ItemsPresenter>(this, null);
            if (itemsPresenter == null)
                return;
            var panel = VisualTreeHelper.GetChild(itemsPresenter, 0) as Grid;
            if (panel == null)
                return;
            if (panel.ColumnDefinitions.Count < Items.Count)
                for (var i = panel.ColumnDefinitions.Count; i < Items.Count; i++)
                    panel.ColumnDefinitions.Add(new ColumnDefinition());
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // A container whose template has not loaded yet cannot be styled, so styling waits for
            // its Loaded event.
            if (!(element as FrameworkElement).IsLoaded)
                (element as FrameworkElement).Loaded += Item_Loaded;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (ItemClick == null)
                return;
            // The click source is walked up to its ContentPresenter container. That container's
            // Grid column, set to the step index in UpdateItem, is the index that gets reported.
            var cp = VisualTreeHelperEx.FindAncestorOrSelf<ContentPresenter>(e.OriginalSource as FrameworkElement);
            if (cp == null)
                return;
            ItemClick(this, Grid.GetColumn(cp));
        }

        void Item_Loaded(object sender, RoutedEventArgs e)
        {
            var item = sender as FrameworkElement;
            // Detaching the handler makes it run only once per container.
            item.Loaded -= Item_Loaded;
            UpdateItem(item);
        }

        void UpdateItems()
        {
            FindName("ItemsPanel");
            if (Items == null)
                return;
            foreach (var logicalItem in Items)
            {
                var item = ItemContainerGenerator.ContainerFromItem(logicalItem) as FrameworkElement;
                if (item == null)
                    continue;
                UpdateItem(item);
            }
        }

        private void UpdateItem(FrameworkElement container)
        {
            container.FindName("path");
            // With no visual child the template has not been applied yet, so there is nothing to
            // style.
            if (VisualTreeHelper.GetChildrenCount(container) == 0)
                return;
            var item = VisualTreeHelper.GetChild(container, 0) as FrameworkElement;
            var border = item.FindName("Background") as FrameworkElement;
            var path = item.FindName("arrowPath") as FrameworkElement;

            var items = Items;
            var index = items.IndexOf(container.DataContext);
            // Stores a one-based step number on the container, so the third item gets 3.
            StepItem.SetItemIndex(container, index + 1);
            // Example with four steps and CurrentIndex 2: steps 0 and 1 are Visited with PathPrev,
            // step 2 is Active with PathPrev, and step 3 is Normal with LastItem and PathNext.
            // With the default of -1, every step is Normal and step 0 gets PathNext.
            if (index < CurrentIndex)
                VisualStateManager.GoToElementState(border, "Visited", false);
            else if (index == CurrentIndex)
                VisualStateManager.GoToElementState(border, "Active", false);
            else
                VisualStateManager.GoToElementState(border, "Normal", false);

            // The first step gets neither MiddleItem nor LastItem.
            if (index > 0 && index < items.Count - 1)
                VisualStateManager.GoToElementState(border, "MiddleItem", false);
            else if (index == items.Count - 1)
                VisualStateManager.GoToElementState(border, "LastItem", false);

            if (index == CurrentIndex)
            {
                if (index == 0)
                    VisualStateManager.GoToElementState(path, "PathActive", false);
                else
                    VisualStateManager.GoToElementState(path, "PathPrev", false);
            }
            else if (index == CurrentIndex + 1)
                VisualStateManager.GoToElementState(path, "PathNext", false);
            else if (index < CurrentIndex)
                VisualStateManager.GoToElementState(path, "PathPrev", false);
            else
                VisualStateManager.GoToElementState(path, "PathNormal", false);

            Grid.SetColumn(container, index);
            ItemLoaded?.Invoke(this, new Tuple<int, FrameworkElement>(index, container));
        }
    }
}
