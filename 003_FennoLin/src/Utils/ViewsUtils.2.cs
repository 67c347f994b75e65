/*
 * Opens the application's windows. It shows a scan-finished popup resolved through the service
 * locator's Autofac container, and a modal download window driven by RestUtil callbacks. It also
 * shows a prompt to close browsers, but only when some are open, and a browser window whose URL
 * gets extra query parameters. Every download callback reaches its window only by queuing work on
 * the application dispatcher with BeginInvoke. A failed download ends the application.
 */
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Services.Interfaces;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using FennoLin.Utils;
using FennoLin.ViewModels;
using FennoLin.ViewModels.AppUpdate;
using FennoLin.Views;
using FennoLin.Views.AppUpdate;
using FennoLin.Views.ScanRepair;

namespace FennoLin.Utils
{
    public static class ViewsUtils
    {
        public static void ShowScanFinishedPopupView()
        {
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();

            ScannFinishedPopupView popupWindow = new ScannFinishedPopupView(container.Resolve<ScannFinishedPopupViewModel>());

            popupWindow.Show();
        }

        public static void DownloadSpywareDatabase(string message = "", string title = "", string details = "", bool showInTaskBar = false)
        {
            // An owner is used only when a main window exists and is loaded. Otherwise the window
            // has no owner and starts centered on the screen.
            Window owner = Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded ? Application.Current.MainWindow : null;

            SpywareDatabaseDownloadView win = new SpywareDatabaseDownloadView()
            {
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ShowInTaskbar = showInTaskBar,
            };

            // The message texts are set once the view has loaded. Activation is queued at
            // Background priority so it runs after higher-priority dispatcher work queued earlier.
            win.Loaded += (s, e) =>
            {
                SpywareDatabaseDownloadView view = s as SpywareDatabaseDownloadView;

                view.Message = message;
                view.MessageTitle = title;
                view.Details = details;

                view.Dispatcher.BeginInvoke(new Action(() =>
                {
                    view.Activate();
                }), DispatcherPriority.Background);
            };

            // Three callbacks are passed. Progress sets the value p and the error text m, with
            // null shown as empty; completion closes the window; failure closes it and stops the
            // application. The download is started before ShowDialog because ShowDialog blocks
            // until the window closes.
            RestUtil.DownloadSpywareDatabase((p, m) =>
            {
                if(Application.Current == null)
                {
                    return;
                }

                Application.Current.Dispatcher
                    .BeginInvoke(new Action(() =>
                    {
                        win.Value = p;
                        win.ErrorMessage = m == null ? "" : m;
                    }));
            },
            () =>
            {
                if(Application.Current == null || win == null)
                {
                    return;
                }

                Application.Current.Dispatcher
                    .BeginInvoke(new Action(() =>
                    {
                        if (win != null)
                        {
                            win.Close();
                        }
                    }));
            }, (failMEssage) =>
            {
                if (Application.Current == null || win == null)
                {
                    return;
                }

                Application.Current.Dispatcher
                    .BeginInvoke(new Action(() =>
                    {
                        if(win != null)
                        {
                            win.Close();
                        }

                        // Failure is fatal. After the message box the application shuts down, or,
                        // if Application.Current is gone, the process exits with code 0.
                        MessageBox.Show("Spyware database download failed!\nPlease restart application to resume the download.\nMake sure you are connected to the internet", "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        if (Application.Current != null)
                        {
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            Environment.Exit(0);
                        }
                    }));
            });

            // Blocks until the window is closed by the completion callback, the failure callback
            // or the user.
            win.ShowDialog();
        }

        public static void ShowCloseBrowsersPopupView(IEnumerable<Services.Models.ErrorModel> errors)
        {
            BeforeScanPopupView popup = new BeforeScanPopupView()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            BeforeScanPopupViewModel dataContext = new BeforeScanPopupViewModel(errors);

            // The view model closes the popup through this action. When OpenBrowsers is empty the
            // popup is built but never shown.
            dataContext.CloseAction = () =>
            {
                popup.Close();
            };

            popup.DataContext = dataContext;

            if (dataContext.OpenBrowsers.Count > 0)
            {
                popup.ShowDialog();
            }
        }

        /// <summary>
        /// Example: "help" with a version whose string is 1.2.3, and IsIronSource true, becomes
        /// "help?v=1.2.3&amp;ex=is".
        /// </summary>
        public static void OpenWebBrowserWindow(string url, bool addVeresionParam = true)
        {
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            var appUpdateEngine = container.Resolve<IAppUpdateEngine>();
            var popupSourceService = container.Resolve<IPopupSourceService>();

            if (addVeresionParam)
            {
                // The separator depends on whether the URL already contains "?". Each later step
                // sees any "?" added earlier, so only the first parameter appended to a plain URL
                // uses it. When both source flags are true, both ex parameters are appended.
                if(url.Contains("?"))
                {
                    url = url + "&v=" + appUpdateEngine.CurrentVersion.ToString();
                }
                else
                {
                    url = url + "?v=" + appUpdateEngine.CurrentVersion.ToString();
                }
                
            }

            if (popupSourceService.IsIronSource)
            {
                if (url.Contains("?"))
                {
                    url = url + "&ex=is";
                }
                else
                {
                    url = url + "?ex=is";
                }
            }

            if (popupSourceService.IsAvanquest)
            {
                if (url.Contains("?"))
                {
                    url = url + "&ex=avan";
                }
                else
                {
                    url = url + "?ex=avan";
                }
            }

            // The window is created later on the UI thread, so this method returns before the
            // window exists.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var popup = new Controls.BrowserWindow(url);
                popup.Show();
                popup.Activate();
            }));
        }
    }
}
