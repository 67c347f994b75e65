/*
 * The main window: a custom-chrome window whose whole content is the new UI host, bound to the
 * shell's new-UI controller. It takes its title from the shell and comes to the front (restored
 * from the taskbar) whenever the shell's WindowActivated turns true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using FennoLin.ViewModels;
using FennoLin.Views.NewUi;

namespace FennoLin.Views
{
    public class ShellView : Window
    {
        private readonly ShellViewModel _shell;

        public ShellView(ShellViewModel shell)
        {
            _shell = shell;
            DataContext = shell;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 1180;
            Height = 760;
            MinWidth = 960;
            MinHeight = 640;
            SetBinding(TitleProperty, new Binding(nameof(ShellViewModel.Title)));
            Content = new NewUiHost { DataContext = shell.NewUi };
            shell.PropertyChanged += ShellChanged;
            Closed += (s, e) => shell.PropertyChanged -= ShellChanged;
        }

        private void ShellChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ShellViewModel.WindowActivated) || !_shell.WindowActivated) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Show();
                Activate();
                _shell.WindowActivated = false;
            }));
        }
    }
}
