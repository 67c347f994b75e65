/*
 * Stand-in for Prism.Wpf's Prism.Mvvm.ViewModelLocator, written from the updater's popup views:
 * AutoWireViewModel="True" on a view makes the view model named after it (Views.XView ->
 * ViewModels.XViewModel, in the view's assembly) its DataContext, resolved through the service
 * locator so that the view model's constructor dependencies are injected.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Practices.ServiceLocation;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, AutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject view)
        {
            return (bool?)view.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject view, bool? value)
        {
            view.SetValue(AutoWireViewModelProperty, value);
        }

        static void AutoWireViewModelChanged(DependencyObject view, DependencyPropertyChangedEventArgs e)
        {
            var element = view as FrameworkElement;
            if (element == null || (bool?)e.NewValue != true || DesignerProperties.GetIsInDesignMode(view))
                return;
            var viewModelType = ViewModelTypeFor(view.GetType());
            if (viewModelType != null)
                element.DataContext = ServiceLocator.Current.GetInstance(viewModelType);
        }

        /// <summary>The view model type the naming rule gives for a view type, or null.</summary>
        public static Type ViewModelTypeFor(Type viewType)
        {
            var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            return viewType.Assembly.GetType(name + (name.EndsWith("View") ? "Model" : "ViewModel"));
        }
    }
}
