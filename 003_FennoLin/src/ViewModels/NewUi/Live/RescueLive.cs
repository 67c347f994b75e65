/*
 * The Rescue Center's windows: the removed-items list opened over the app's window, and bringing an
 * open window forward by its name or title (the "Fix your settings" link of that list).
 */
using System;
using System.Linq;
using System.Windows;
using Services.Localization;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public static class RescueLive
    {
        /// <summary>Opens the removed list in its own window, centred over owner when it is a shown window.</summary>
        public static void ShowRemovedList(Window owner, RemovedItemsViewModel vm)
        {
            var w = new Window
            {
                Title = vm.Title,
                Content = vm,
                DataContext = vm,
                Width = 640,
                Height = 480,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            };
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            w.Show();
        }

        /// <summary>Activates the open window whose name or title is which; false when none is open.</summary>
        public static bool BringToFront(string which)
        {
            if (string.IsNullOrEmpty(which) || Application.Current == null) return false;
            var w = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(x => x.Name == which || string.Equals(x.Title, which, StringComparison.OrdinalIgnoreCase));
            if (w == null) return false;
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Show();
            return w.Activate();
        }
    }
}
