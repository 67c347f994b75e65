/*
 * Stand-in for the Prism.Wpf package (Prism.Modularity), a namespace 004's uninstaller imports: a
 * module registered in the container is initialised by the bootstrapper once the shell is up.
 */
namespace Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }
}
