/*
 * The updater's start (Windows only): parses the command line into APP_PARAMS, sets up the early service locator,
 * then either runs the auto-update path (--autoupdate) or picks the one popup window the switches
 * ask for (else the dated popup PopupHelper chooses), records its type and runs the bootstrapper.
 * A popup that may not start now (its setting off, no offer to show) ends the run without a window.
 */
using System;
using System.Windows;
using EvlaNex.Models;
using EvlaNex.Utils;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Utils;

namespace EvlaNex
{
    public partial class App : Application
    {
        public static AppStartupParams APP_PARAMS;
        public static ILog Logger = new LoggerNLog();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            APP_PARAMS = StartupChoice.ParseArgs(e.Args);
            Bootstrapper.ConfigureEarlyServiceLocator(APP_PARAMS);
            if (APP_PARAMS.AutoUpdateOption)
            {
                Bootstrapper.RunAutoUpdate();
                Shutdown();
                return;
            }

            string popupType;
            var shell = ChooseShell(APP_PARAMS, out popupType);
            if (shell == null || !typeof(Window).IsAssignableFrom(shell))
            {
                Shutdown();
                return;
            }
            if (popupType == "WinBackCard")
                ViewModels.OfferPopupViewModel.WinBack = true;
            if (popupType == "OfferCard" && (ViewModels.OfferPopupViewModel.CurrentOffer = StartupChoice.ChooseOffer(APP_PARAMS.Discount)) == null)
            {
                Shutdown();
                return;
            }
            PopupTracker.Start(popupType);
            new Bootstrapper(shell, APP_PARAMS).Run(true);
        }

        /// <summary>The popup view the switches select, and the popup type the rules know it by.</summary>
        internal static Type ChooseShell(AppStartupParams p, out string popupType)
        {
            var view = StartupChoice.ChooseView(p, out popupType);
            if (view == null)
            {
                if (popupType != null)
                    return null;
                var dated = PopupHelper.GetCurrentPopupViewType();
                popupType = dated == null ? null : dated.Name.Replace("View", "");
                return dated;
            }
            return typeof(App).Assembly.GetType("EvlaNex.Views." + view);
        }
    }
}
