/*
 * Extension methods that let any Prism view model navigate to another view model's view.
 * ShowViewModel resolves the region manager, finds a target region, derives a view name from the
 * view model type and requests navigation with optional parameters. The CreateNavigationCommand
 * overloads wrap that call in DelegateCommands, passing a parameter fixed at creation time or one
 * supplied at execution time.
 */
namespace FennoLin.ViewModels
{
    #region Namespace Imports
    using Autofac;
    using Microsoft.Practices.ServiceLocation;
    using Prism.Commands;
    using Prism.Mvvm;
    using Prism.Regions;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    #endregion

    public static class ViewModelExtensions
    {
        #region Public Methods and Operators

        public static void ShowViewModel<TViewModel>(this BindableBase viewModel, string regionName = null)
            where TViewModel : BindableBase
        {
            // Uses int? as the parameter type with a null value, so no navigation parameters are
            // sent.
            ShowViewModel<TViewModel, int?>(viewModel, null, regionName);
        }

        public static void ShowViewModel<TViewModel, TNavigationParameter>(
            this BindableBase viewModel,
            TNavigationParameter parameters = default(TNavigationParameter),
            string regionName = null) where TViewModel : BindableBase
        {
            // The region manager is resolved from the Autofac IContainer held by the service
            // locator on every call, so the locator must be set up before any navigation.
            var regionManager = ServiceLocator.Current.GetInstance<IContainer>().Resolve<IRegionManager>();
            if (String.IsNullOrWhiteSpace(regionName))
            {
                // With no region name, picks the region whose active views include a view whose
                // DataContext is this view model. Single throws if zero or several regions match,
                // and a view that is not a FrameworkElement throws a NullReferenceException.
                regionName = regionManager.Regions.Single(
                    region =>
                    region.ActiveViews.Where(view => (view as FrameworkElement).DataContext == viewModel).Count()
                    > 0).Name;
            }

            // ActivationViewModel becomes ActivationView, which is used as a relative URI; Replace
            // changes every occurrence of "ViewModel" in the name.
            string viewName = typeof(TViewModel).Name.Replace("ViewModel", "View");
            NavigationParameters navParams = null;
            // Only a null reference or an empty nullable is skipped; a non-nullable value such as
            // int 0 is still sent under the key "parameters".
            if (parameters != null)
            {
                navParams = new NavigationParameters();
                navParams.Add("parameters", parameters);
            }

            regionManager.RequestNavigate(
                regionName,
                new Uri(viewName, UriKind.RelativeOrAbsolute),
                r =>
                    {
                    }, 
                navParams);
        }

        /// <summary>
        /// When executed, the command navigates from the region that shows viewModel's view;
        /// without canExecuteMethod it is always executable.
        /// </summary>
        public static ICommand CreateNavigationCommand<TViewModel>(
            this BindableBase viewModel,
            Func<bool> canExecuteMethod = null) where TViewModel : BindableBase
        {
            if (canExecuteMethod == null)
            {
                return new DelegateCommand(() => ShowViewModel<TViewModel>(viewModel));
            }

            return new DelegateCommand(() => ShowViewModel<TViewModel>(viewModel), canExecuteMethod);
        }

        public static ICommand CreateNavigationCommand<TViewModel, TNavigationParameter>(
            this BindableBase viewModel,
            TNavigationParameter parameter,
            Func<bool> canExecuteMethod = null) where TViewModel : BindableBase
        {
            if (canExecuteMethod == null)
            {
                // The parameter is captured when the command is created, so every execution sends
                // that same value.
                return new DelegateCommand(() => ShowViewModel<TViewModel, TNavigationParameter>(viewModel, parameter));
            }

            return new DelegateCommand(() => ShowViewModel<TViewModel, TNavigationParameter>(viewModel, parameter), canExecuteMethod);
        }

        /// <summary>
        /// The parameter comes from the command parameter at execution time, and the same value is
        /// passed to canExecuteMethod.
        /// </summary>
        public static DelegateCommand<TNavigationParameter> CreateNavigationCommand<TViewModel, TNavigationParameter>(
            this BindableBase viewModel,
            Func<TNavigationParameter, bool> canExecuteMethod = null) where TViewModel : BindableBase
        {
            if (canExecuteMethod == null)
            {
                return new DelegateCommand<TNavigationParameter>(p => ShowViewModel<TViewModel, TNavigationParameter>(viewModel, p));
            }

            return new DelegateCommand<TNavigationParameter>(p => ShowViewModel<TViewModel, TNavigationParameter>(viewModel, p), canExecuteMethod);
        }

        #endregion
    }
}
