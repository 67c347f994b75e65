/*
 * Base classes for Prism region pages. The non-generic class makes every page a fresh instance
 * that accepts any navigation and routes arrival to a parameterless Init. The generic class
 * instead hands the page the navigation entry named "parameters", cast to the type it expects.
 */
using FennoLin.Interfaces;
using Prism.Regions;
using Services.Reporsitories.Interfaces;
using Services;
using Prism.Mvvm;
using Prism.Events;
using Prism.Commands;
using System.ServiceProcess;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Services.Localization;
using Services.Interfaces;

namespace FennoLin.ViewModels
{
    public abstract class NavigationAwareViewModel<TNavigationParameter> : NavigationAwareViewModel where TNavigationParameter : class
    {
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A direct cast, so a parameter of another type throws InvalidCastException. The
            // parameterless Init is not called on this path.
            Init((TNavigationParameter)navigationContext.Parameters["parameters"]);
        }

        protected abstract void Init(TNavigationParameter parameter);
    }

    public abstract class NavigationAwareViewModel : BindableBase, IRegionMemberLifetime, INavigationAware
    {
        /// <summary>
        /// Returning false lets the region drop the view when navigation moves away, so each visit
        /// builds a new instance.
        /// </summary>
        public virtual bool KeepAlive { get { return false; } }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) { return true; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            Init();
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }

        protected virtual void Init() { }
    }
}
