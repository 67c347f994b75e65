/* Registers the Services library's own services in a program's Autofac container. Each program
   calls this after its own registrations. */
using Autofac;

namespace Services
{
    public static class ModuleDefinition
    {
        public static void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            // Step 03: core
        }
    }
}
