/*
 * Code-behind for a popup that places itself at the bottom-right corner of the desktop when
 * loaded. It closes as soon as CloseWindowInstantlyEvent is published; unlike the other popups, it
 * has no fade-out.
 */
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Media.Animation;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for AppUninstalledCleanedPopupView.xaml
    /// </summary>
    public partial class AppUninstalledCleanedPopupView : Window
    {
        public AppUninstalledCleanedPopupView(IEventAggregator eventAggregator)

        {
            InitializeComponent();
            eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Subscribe(() =>
            {
                Close();
            });

            Loaded += OnLoad;
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
