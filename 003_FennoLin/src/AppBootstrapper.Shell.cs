/*
 * The main window: the shell view over ShellViewModel, built after the new UI's palette, laid out
 * right to left where the language asks, started minimised for a background /startscan run, then
 * shown; after it is up the start checks run, the pipe for later starts opens and the start's
 * own request (a /startscan scan when background work allows it, a tool or screen) is opened.
 */
using System;
using System.Windows;
using Autofac;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using FennoLin.ViewModels;
using FennoLin.Views;

namespace FennoLin
{
    public partial class AppBootstrapper
    {
        protected override DependencyObject CreateShell()
        {
            Views.NewUi.Palette.Init();
            var window = new ShellView(Container.Resolve<ShellViewModel>());
            try { Services.Localization.Rtl.Apply(window); } catch (Exception) { }
            return window;
        }

        protected override void InitializeShell()
        {
            var window = (Window)Shell;
            Application.Current.MainWindow = window;
            BackgroundScanMode.DecideAtStartup(Environment.GetCommandLineArgs());
            BackgroundScanMode.PrepareWindow(window);
            window.Show();
            StartupSafety.AfterWindowShown(window);

            var shell = Container.Resolve<ShellViewModel>();
            shell.StartIpcServer();
            Application.Current.Exit += (s, e) => shell.Dispose();
            shell.OpenStartRequest(_appStartupParams, BackgroundScanMode.StartWhenAllowed);
        }
    }
}
