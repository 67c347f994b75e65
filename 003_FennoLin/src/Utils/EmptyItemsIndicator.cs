/*
 * Adds attached properties to an ItemsControl that overlay a centered placeholder on it, shown or
 * hidden from the item count and a busy flag. Setting IsEnabled on a control wires it up once: the
 * indicator is inserted right away if the control is already loaded, or on its first Loaded event
 * otherwise. CreateIndicator builds a ContentControl from the Template and Content values. It
 * binds the control's Visibility to a MultiBinding over ItemsSource.Count and a busy property on
 * the DataContext. The indicator is added to the control's parent, which must be a Grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FennoLin.Resources;

namespace FennoLin.Utils
{
    public static class EmptyItemsIndicator
    {
        /// <summary>
        /// Private per-control flag recording that the Loaded and Unloaded handlers were already
        /// attached, so later IsEnabled changes on the same control do nothing.
        /// </summary>
        static readonly DependencyProperty IsInitializedProperty = DependencyProperty.RegisterAttached(
           "IsInitialized", typeof(bool), typeof(EmptyItemsIndicator));

        /// <summary>
        /// The change handler does not read the new value, so only the first change on a control
        /// has any effect.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(EmptyItemsIndicator), new PropertyMetadata(OnIsEnabledProperty_Changed));

        /// <summary>
        /// Property path resolved against the control's DataContext as it is when the indicator is
        /// created. The default is "IsBusy".
        /// </summary>
        public static readonly DependencyProperty IsBusyPathProperty = DependencyProperty.RegisterAttached(
            "IsBusyPath", typeof(string), typeof(EmptyItemsIndicator), new PropertyMetadata("IsBusy"));

        public static readonly DependencyProperty ContentProperty = DependencyProperty.RegisterAttached(
            "Content", typeof(object), typeof(EmptyItemsIndicator), new PropertyMetadata(Resources.Resources.NoItemsText));

        /// <summary>
        /// The default is looked up once, when the class's static fields are initialized, so
        /// Application.Current must already exist then. A missing key, or a resource that is not a
        /// DataTemplate, gives null through the "as" cast.
        /// </summary>
        public static readonly DependencyProperty TemplateProperty = DependencyProperty.RegisterAttached(
            "Template", typeof(DataTemplate), typeof(EmptyItemsIndicator), new PropertyMetadata(Application.Current.Resources["EmptyItemsIndicatorTemplate"] as DataTemplate));

        public static bool GetIsEnabled(ItemsControl d)
        {
            return (bool)d.GetValue(IsEnabledProperty);
        }
        public static void SetIsEnabled(ItemsControl d, bool value)
        {
            d.SetValue(IsEnabledProperty, value);
        }

        public static string GetIsBusyPath(ItemsControl d)
        {
            return (string)d.GetValue(IsBusyPathProperty);
        }
        public static void SetIsBusyPath(ItemsControl d, string value)
        {
            d.SetValue(IsBusyPathProperty, value);
        }

        public static object GetContent(ItemsControl d)
        {
            return d.GetValue(ContentProperty);
        }
        public static void SetContent(ItemsControl d, object value)
        {
            d.SetValue(ContentProperty, value);
        }

        public static DataTemplate GetTemplate(ItemsControl d)
        {
            return (DataTemplate)d.GetValue(TemplateProperty);
        }
        public static void SetTemplate(ItemsControl d, DataTemplate value)
        {
            d.SetValue(TemplateProperty, value);
        }

        private static void OnIsEnabledProperty_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var itemsControl = (ItemsControl)sender;

            // A control that is already loaded gets its indicator at once; otherwise insertion
            // waits for Loaded.
            if (!(bool)itemsControl.GetValue(IsInitializedProperty))
            {
                itemsControl.SetValue(IsInitializedProperty, true);
                if (itemsControl.IsLoaded)
                {
                    ItemsControl_Loaded(itemsControl, null);
                }
                else
                {
                    itemsControl.Loaded += ItemsControl_Loaded;
                }
                // The Unloaded handler only detaches itself and IsInitialized stays true, so a
                // control that is unloaded and loaded again never gets a second indicator.
                itemsControl.Unloaded += ItemsControl_Unloaded;
            }
        }

        private static void ItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            ItemsControl itemsControl = (ItemsControl)sender;
            // Detaching before inserting means a control that fires Loaded again does not get a
            // second indicator.
            itemsControl.Loaded -= ItemsControl_Loaded;
            InsertIndicator(itemsControl);
        }

        private static void ItemsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ItemsControl itemsControl = (ItemsControl)sender;
            itemsControl.Unloaded -= ItemsControl_Unloaded;
        }

        private static void InsertIndicator(ItemsControl itemsControl)
        {
            FrameworkElement indicator = CreateIndicator(itemsControl);

            // The control's logical parent must be a Grid; any other parent, or none, makes this
            // cast throw.
            Grid p = (Grid)itemsControl.Parent;
            p.AddSpanChild(indicator);
        }

        private static FrameworkElement CreateIndicator(ItemsControl itemsControl)
        {
            ContentControl indicator = new ContentControl();

            indicator.HorizontalAlignment = HorizontalAlignment.Center;
            indicator.VerticalAlignment = VerticalAlignment.Center;

            indicator.ContentTemplate = GetTemplate(itemsControl);
            indicator.Content = GetContent(itemsControl);

            // Source is fixed to the ItemsSource object present now, so assigning a different
            // ItemsSource later is not followed. Both inputs pass through ObjectToBoolConverter
            // with "inverse".
            var countBinding = new System.Windows.Data.Binding
            {
                Source = itemsControl.ItemsSource,
                Path = new PropertyPath("Count"),
                Converter = Application.Current.Resources["ObjectToBoolConverter"] as Converters.ObjectToBoolConverter,
                ConverterParameter = "inverse"
            };
            var isBusyBinding = new System.Windows.Data.Binding
            {
                Path = new PropertyPath(GetIsBusyPath(itemsControl)),
                Source = itemsControl.DataContext,
                Converter = Application.Current.Resources["ObjectToBoolConverter"] as Converters.ObjectToBoolConverter,
                ConverterParameter = "inverse"
            };

            // MultivalueObjectToVisibilityConverter turns the pair of converted values, count
            // first and busy flag second, into the indicator's Visibility.
            var multiBinding = new System.Windows.Data.MultiBinding
            {
                NotifyOnSourceUpdated = true,
                Converter = Application.Current.Resources["MultivalueObjectToVisibilityConverter"] as Converters.MultivalueObjectToVisibilityConverter
            };
            multiBinding.Bindings.Add(countBinding);
            multiBinding.Bindings.Add(isBusyBinding);

            indicator.SetBinding(UIElement.VisibilityProperty, multiBinding);

            return indicator;
        }
    }
}
