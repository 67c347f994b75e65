/*
 * Stand-in for the Prism.Autofac package (Prism.Autofac.AutofacBootstrapper), written from the
 * three bootstrappers that derive from it. Run builds the Autofac container from
 * ConfigureContainerBuilder (where, with the default configuration, Prism's own services go in
 * first: the container itself, the service locator, the event aggregator and the region manager,
 * plus a source that resolves any concrete type, so views and view models need no registration),
 * points ServiceLocator at the container, then creates the shell, initialises it and initialises
 * the modules registered in the container.
 */
using System.Windows;
using Autofac;
using Autofac.Features.ResolveAnything;
using Microsoft.Practices.ServiceLocation;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

namespace Prism.Autofac
{
    public abstract class AutofacBootstrapper : Bootstrapper
    {
        private bool _useDefaultConfiguration;

        public IContainer Container { get; protected set; }

        public override void Run(bool runWithDefaultConfiguration)
        {
            _useDefaultConfiguration = runWithDefaultConfiguration;

            var builder = CreateContainerBuilder();
            ConfigureContainerBuilder(builder);
            Container = CreateContainer(builder);

            ConfigureServiceLocator();

            Shell = CreateShell();
            if (Shell != null)
                InitializeShell();

            InitializeModules();
        }

        protected virtual ContainerBuilder CreateContainerBuilder()
        {
            return new ContainerBuilder();
        }

        protected virtual void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            if (!_useDefaultConfiguration)
                return;

            // The container is built after this runs; the registration reads it on resolution.
            builder.Register(c => Container).As<IContainer>().ExternallyOwned();
            builder.RegisterType<AutofacServiceLocatorAdapter>().As<IServiceLocator>().SingleInstance();
            builder.RegisterType<AutofacContainerProvider>().As<IContainerProvider>().SingleInstance();
            builder.RegisterType<EventAggregator>().As<IEventAggregator>().SingleInstance();
            builder.RegisterType<RegionManager>().As<IRegionManager>().SingleInstance();
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
        }

        protected virtual IContainer CreateContainer(ContainerBuilder builder)
        {
            return builder.Build();
        }

        protected virtual void ConfigureServiceLocator()
        {
            var locator = new AutofacServiceLocatorAdapter(Container);
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        protected virtual void InitializeModules()
        {
            foreach (var module in Container.Resolve<System.Collections.Generic.IEnumerable<IModule>>())
                module.Initialize();
        }

        private class AutofacContainerProvider : IContainerProvider
        {
            private readonly IComponentContext _context;

            public AutofacContainerProvider(IComponentContext context)
            {
                _context = context;
            }

            public object Resolve(System.Type type)
            {
                return _context.Resolve(type);
            }
        }
    }
}
