/*
 * Stand-in for the Prism.Wpf package (Prism.Bootstrapper), written from its callers: Run() is
 * Run(true), and a container-specific bootstrapper runs the start steps that the programs'
 * bootstrappers override (CreateShell, InitializeShell).
 */
using System.Windows;

namespace Prism
{
    public abstract class Bootstrapper
    {
        /// <summary>The shell CreateShell returned, or null for a program without a window.</summary>
        protected DependencyObject Shell { get; set; }

        public void Run()
        {
            Run(true);
        }

        public abstract void Run(bool runWithDefaultConfiguration);

        /// <summary>
        /// The service's bootstrapper does not override this: it has no window, so there is no
        /// shell and the shell steps are skipped.
        /// </summary>
        protected virtual DependencyObject CreateShell()
        {
            return null;
        }

        /// <summary>Makes a window shell the application's main window and shows it.</summary>
        protected virtual void InitializeShell()
        {
            var window = Shell as Window;
            if (window == null)
                return;
            if (Application.Current != null)
                Application.Current.MainWindow = window;
            window.Show();
        }
    }
}
