/*
 * Stand-in for the Prism.Wpf package (Prism.Regions.IRegion and Region), written from its callers:
 * a named region shows one view at a time in its host ContentControl. Navigating to a view name
 * reuses a kept view of that name whose view model accepts the navigation, or creates the view
 * (the FrameworkElement type of that name, resolved through the service locator). The view model
 * left behind hears OnNavigatedFrom and is dropped unless it asks to be kept alive; the one shown
 * hears OnNavigatedTo with the navigation parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.ServiceLocation;

namespace Prism.Regions
{
    public interface IRegion
    {
        string Name { get; }

        IEnumerable<object> ActiveViews { get; }

        void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    public class Region : IRegion
    {
        private readonly ContentControl _host;
        private readonly List<object> _views = new List<object>();

        public Region(string name, ContentControl host)
        {
            Name = name;
            _host = host;
        }

        public string Name { get; private set; }

        public IEnumerable<object> ActiveViews
        {
            get { return _host.Content == null ? new object[0] : new[] { _host.Content }; }
        }

        public void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            var context = new NavigationContext(target, navigationParameters);
            try
            {
                string viewName = target.OriginalString.Split('?')[0];
                var active = _host.Content;
                var view = _views.FirstOrDefault(v => v.GetType().Name == viewName
                    && (NavigationAwareOf(v)?.IsNavigationTarget(context) ?? true));

                if (active != null && active != view)
                {
                    NavigationAwareOf(active)?.OnNavigatedFrom(context);
                    var lifetime = active as IRegionMemberLifetime ?? (active as FrameworkElement)?.DataContext as IRegionMemberLifetime;
                    if (lifetime != null && !lifetime.KeepAlive)
                        _views.Remove(active);
                }

                if (view == null)
                {
                    view = CreateView(viewName);
                    _views.Add(view);
                }

                _host.Content = view;
                NavigationAwareOf(view)?.OnNavigatedTo(context);
                navigationCallback?.Invoke(new NavigationResult(context, true));
            }
            catch (Exception exception)
            {
                navigationCallback?.Invoke(new NavigationResult(context, exception));
            }
        }

        private static INavigationAware NavigationAwareOf(object view)
        {
            return view as INavigationAware ?? (view as FrameworkElement)?.DataContext as INavigationAware;
        }

        private static object CreateView(string viewName)
        {
            var viewType = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.Name == viewName && !t.IsAbstract && typeof(FrameworkElement).IsAssignableFrom(t));
            if (viewType == null)
                throw new InvalidOperationException("No view named " + viewName + " was found.");

            return ServiceLocator.Current.GetInstance(viewType);
        }
    }
}
