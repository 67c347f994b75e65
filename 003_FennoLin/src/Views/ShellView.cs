/*
 * The main window: a custom-chrome window whose whole content is the new UI host, bound to the
 * shell's new-UI controller. It takes its title from the shell and comes to the front (restored
 * from the taskbar) whenever the shell's WindowActivated turns true. Show puts a short notice
 * (such as "Applying...") over the bottom of the window for two seconds.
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
        private readonly System.Windows.Controls.TextBlock _notice = new System.Windows.Controls.TextBlock
        {
            Visibility = Visibility.Collapsed, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 0, 18),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Background = System.Windows.Media.Brushes.Black, Foreground = System.Windows.Media.Brushes.White,
        };
        private readonly System.Windows.Threading.DispatcherTimer _noticeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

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
            var root = new System.Windows.Controls.Grid();
            root.Children.Add(new NewUiHost { DataContext = shell.NewUi });
            root.Children.Add(_notice);
            Content = root;
            _noticeTimer.Tick += (s, e) => { _noticeTimer.Stop(); _notice.Visibility = Visibility.Collapsed; };
            shell.PropertyChanged += ShellChanged;
            Closed += (s, e) => shell.PropertyChanged -= ShellChanged;
        }

        /// <summary>Shows text as the window's notice; automationId names it for UI automation.</summary>
        public void Show(string text, string automationId)
        {
            _notice.Text = text;
            System.Windows.Automation.AutomationProperties.SetAutomationId(_notice, automationId ?? "");
            _notice.Visibility = Visibility.Visible;
            _noticeTimer.Stop();
            _noticeTimer.Start();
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
