/*
 * Stand-in for the Prism.Core package (Prism.Ioc), a namespace 004's uninstaller imports: the
 * container-neutral way to resolve a type, which the Autofac bootstrapper registers over its
 * container.
 */
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }
}
