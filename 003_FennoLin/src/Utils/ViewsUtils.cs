/*
 * Opens the program's extra windows: the scan-finished popup, the close-browsers dialog before a
 * scan and an in-app browser window. Their view models and services are resolved from the Autofac
 * container behind the service locator. DownloadSpywareDatabase hands off to the upgrade flow; the
 * free version's new-version popup shows modally.
 * WindowExtensions places a window at the bottom-right of the primary work area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Interfaces;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using FennoLin.ViewModels;
using FennoLin.Views;
using Services.Models;

namespace FennoLin.Utils
{
    public static class ViewsUtils
    {
        public static void ShowScanFinishedPopupView()
        {
            var viewModel = ServiceLocator.Current.GetInstance<IContainer>().Resolve<ScannFinishedPopupViewModel>();
            var scanFinishedPopup = new ScannFinishedPopupView(viewModel);
            // Show returns at once and does not wait for the popup to close.
            scanFinishedPopup.Show();
        }

        /// <summary>
        /// The free version's "new version" popup, modal and on top. Moved from the older ViewsUtils; its parameters
        /// carry the names the named callers use.
        /// </summary>
        public static void ShowNewVersionAvailablePopupView(bool isUpdate, string message = "Scan and cleaning complete!", string targetPage = null)
        {
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();

            FennoLin.ViewModels.AppUpdate.AppUpdateFreeVersionPopupViewModel vm = container.Resolve<FennoLin.ViewModels.AppUpdate.AppUpdateFreeVersionPopupViewModel>();
            vm.ShowScanAndCleanCompleteMessage = isUpdate;
            vm.Title = message;

            if(targetPage != null)
            {
                vm.UrlSource = targetPage;
            }
            

            FennoLin.Views.AppUpdate.AppUpdateFreeVersionPopupView popupWindow = new FennoLin.Views.AppUpdate.AppUpdateFreeVersionPopupView(vm)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                SkipSettingWindowPosition = true,
                Topmost = true,
                ShowInTaskbar = true
            };

            popupWindow.ShowDialog();
        }

        public static void DownloadSpywareDatabase(string message = "", string title = "", string details = "", bool showInTaskBar = false)
        {
            FennoLin.ViewModels.NewUi.Live.ProUpgrade.FinishInBackground("legacy caller");
        }

        public static void ShowCloseBrowsersPopupView(IEnumerable<ErrorModel> errors)
        {
            var browsersPopup = new FennoLin.Views.ScanRepair.BeforeScanPopupView()
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };

            var vm = new BeforeScanPopupViewModel(errors);
            vm.CloseAction = () => browsersPopup.Close();
            browsersPopup.DataContext = vm;
            // The dialog opens only when the view model lists open browsers. CloseAction lets the
            // view model close it, and ShowDialog blocks until then.
            if (vm.OpenBrowsers.Count > 0) browsersPopup.ShowDialog();
        }

        public static void OpenWebBrowserWindow(string url, bool addVeresionParam = true)
        {
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            var updater = container.Resolve<IAppUpdateEngine>();
            var popupSource = container.Resolve<IPopupSourceService>();

            if (addVeresionParam)
                url = (url.Contains("?")) ? url + "&v=" + updater.CurrentVersion : url + "?v=" + updater.CurrentVersion;

            // Marker parameters are appended after the version, each choosing ? or & the same way;
            // both may be added to one URL.
            if (popupSource.IsIronSource)
                url = (url.Contains("?")) ? url + "&ex=is" : url + "?ex=is";

            if (popupSource.IsAvanquest)
            {
                bool linkHasQuery = url.Contains("?");
                url = url  + (linkHasQuery ? "&" : "?") + "ex=avan"; 
            }

            // The window is created through the dispatcher, so it is built on the UI thread
            // whichever thread calls this.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new System.Action(() =>
            {
                var browserWin = new FennoLin.Controls.BrowserWindow(url);

                browserWin.Show();
                browserWin.Activate();
            }));
        }
    }

    public static class WindowExtensions
    {
        public static void SetPositionToDesktopBottomRightCorner(this System.Windows.Window window)
        {
            int _gap = 0;
            // A window with an empty title keeps a 10-DIP gap from the corner; a titled one sits
            // flush.
            if (window.Title == "") _gap = 10;

            // Width and Height are NaN when the window sizes to its content, so the rendered size
            // is used instead.
            var movementWidth = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            var movementHeight = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            // SystemParameters.WorkArea is the primary screen's work area in DIPs, without the
            // taskbar.
            window.Left = System.Windows.SystemParameters.WorkArea.Right - movementWidth - _gap;
            window.Top = System.Windows.SystemParameters.WorkArea.Bottom - movementHeight - _gap;
        }
    }
}
