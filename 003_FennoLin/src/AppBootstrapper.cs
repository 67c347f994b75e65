/*
 * Builds the main program's container: Prism's defaults (the container itself for the service
 * locator, the event aggregator, the region manager), the shell view model as one instance for
 * IShellViewModel and for itself, the dialog service, the logger, the popup source filled from the
 * start parameters, the classic engine view models, and the Services registrations. The window is
 * made in AppBootstrapper.Shell.cs.
 */
using Autofac;
using FennoLin.Interactions;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Models;
using FennoLin.Utils;
using FennoLin.ViewModels;
using Prism.Autofac;
using Services;
using Services.Infrastructure;
using Services.Interfaces;

namespace FennoLin
{
    public partial class AppBootstrapper : AutofacBootstrapper
    {
        private readonly AppStartupParams _appStartupParams;

        public AppBootstrapper(AppStartupParams appStartupParams)
        {
            _appStartupParams = appStartupParams ?? new AppStartupParams();
        }

        protected override void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            base.ConfigureContainerBuilder(builder);

            // Start parameters, shell, dialogs, logger, popup source, engines
            builder.RegisterInstance(_appStartupParams).AsSelf();
            builder.RegisterType<ShellViewModel>().As<IShellViewModel>().AsSelf().SingleInstance();
            builder.RegisterType<InteractionService>().As<IInteractionService>().SingleInstance();
            builder.RegisterType<LoggerNLog>().As<ILog>().SingleInstance();
            builder.RegisterType<PopupSourceService>().As<IPopupSourceService>()
                .WithProperty("SourcePopup", _appStartupParams.SourcePopup)
                .WithProperty("ScanNotificationCount", _appStartupParams.ScanNotificationCount.ToString())
                .WithProperty("IsIronSource", _appStartupParams.IsLorvoDor)
                .WithProperty("IsAvanquest", _appStartupParams.IsTelranix)
                .SingleInstance();
            // The classic view models the engines and the settings resolve
            builder.RegisterType<HomeViewModel>().As<IHomeViewModel>().SingleInstance();
            builder.RegisterType<AboutViewModel>().As<IAboutViewModel>().SingleInstance();
            builder.RegisterType<AdvancedToolsViewModel>().As<IAdvancedToolsViewModel>().SingleInstance();
            builder.RegisterType<AdvancedSystemToolsViewModel>().As<IAdvancedSystemToolsViewModel>().SingleInstance();
            builder.RegisterType<RegistryDefragmentViewModel>().As<IRegistryDefragmentViewModel>().SingleInstance();
            builder.RegisterType<ViewModels.DriversUpdater.DriversUpdaterViewModel>().As<IDriversUpdaterViewModel>().SingleInstance();
            builder.RegisterType<ViewModels.FileShred.FileShredderViewModel>().As<IFileShredderViewModel>().SingleInstance();
            // Through a delegate: the uninstaller's type holds WPF fields, so it is loaded only when first resolved.
            builder.Register<IUninstallViewModel>(c => c.Resolve<ViewModels.Uninstall.UninstallViewModel>()).SingleInstance();
            builder.RegisterType<ViewModels.Tuneup.TuneupViewModel>().As<ITuneupViewModel>().AsSelf().SingleInstance();
            builder.RegisterType<ViewModels.Tuneup.TuneupGroupViewModel>().As<ITuneupGroupViewModel>().AsSelf().SingleInstance();
            // The classic engine view models, each one instance; through delegates as well, since they hold WPF fields.
            builder.Register<IScanRepairViewModel>(c => c.Resolve<ScanRepairViewModel>()).SingleInstance();
            builder.Register<ISettingsViewModel>(c => c.Resolve<SettingsViewModel>()).SingleInstance();
            builder.Register<IRegisterViewModel>(c => c.Resolve<RegisterViewModel>()).SingleInstance();
            builder.Register<IStartupOptimizerViewModel>(c => c.Resolve<StartupOptimizerViewModel>()).SingleInstance();
            RegisterStartupTiming(builder);

            ModuleDefinition.ConfigureContainerBuilder(builder);
        }

        /// <summary>Times each component's construction while startup timing runs.</summary>
        private static void RegisterStartupTiming(ContainerBuilder builder)
        {
            builder.RegisterModule<ResolveTimingModule>();
        }

        /// <summary>
        /// The container as Run builds it, before any window exists. Of Prism's defaults only the
        /// container itself is added here (the dialogs take it); Run(true) adds all of them.
        /// </summary>
        internal IContainer BuildContainer()
        {
            var builder = CreateContainerBuilder();
            builder.Register(c => Container).As<IContainer>().ExternallyOwned();
            ConfigureContainerBuilder(builder);
            Container = CreateContainer(builder);
            return Container;
        }
    }
}
