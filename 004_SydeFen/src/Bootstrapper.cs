/*
 * Sets up the Autofac container by keeping the Prism defaults and adding LoggerNLog as the single
 * shared ILog and PopupSourceService as the single shared IPopupSourceService. ModuleDefinition
 * then adds its own registrations.
 */
using Autofac;
using Prism.Autofac;
using Services.Interfaces;
using Services.Infrastructure;
using Services;

namespace SydeFen
{
    class Bootstrapper : AutofacBootstrapper
    {
        protected override void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            base.ConfigureContainerBuilder(builder);
            builder.RegisterType<LoggerNLog>().As<ILog>().SingleInstance();
            builder.RegisterType<PopupSourceService>().As<IPopupSourceService>().SingleInstance();
            ModuleDefinition.ConfigureContainerBuilder(builder);
        }
    }
}
