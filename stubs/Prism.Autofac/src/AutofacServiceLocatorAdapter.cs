/*
 * Stand-in for the Prism.Autofac package (Prism.Autofac.AutofacServiceLocatorAdapter), written
 * from its callers: ServiceLocator.Current answers from an Autofac container, by type, by type
 * and name, and for all registrations of a type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Microsoft.Practices.ServiceLocation;

namespace Prism.Autofac
{
    public class AutofacServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly IComponentContext _container;

        public AutofacServiceLocatorAdapter(IComponentContext container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return key == null ? _container.Resolve(serviceType) : _container.ResolveNamed(key, serviceType);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            var enumerableType = typeof(IEnumerable<>).MakeGenericType(serviceType);
            return ((IEnumerable)_container.Resolve(enumerableType)).Cast<object>();
        }
    }
}
