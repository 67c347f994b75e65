/* The dispatcher of the program's windows, for view models that post work to the UI thread from a task. */
using System.Windows;
using System.Windows.Threading;

namespace FennoLin.Views
{
    public static class ViewService
    {
        /// <summary>The application's dispatcher; without an application, the calling thread's own.</summary>
        public static Dispatcher UIDispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    }
}
