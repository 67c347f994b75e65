/*
 * Code-behind for an offer card window that places itself at the bottom-right corner of the
 * desktop when loaded. CloseWindowEvent starts a 5-second fade to transparent and only then
 * attaches the mouse handlers, so hovering pauses the fade and leaving restarts it after 5
 * seconds. The window closes 500 ms after the fade completes, while CloseWindowInstantlyEvent
 * closes it immediately.
 */
using Prism.Events;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for OfferCardView.xaml
    /// </summary>
    public partial class OfferCardView : Window
    {
	        private Storyboard storyboard;

        public OfferCardView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            // Until this event arrives, the mouse handlers are not attached and hovering does
            // nothing.
            eventAggregator.GetEvent<CloseWindowEvent>().Subscribe(() =>
            {
                MouseEnter += OnMouseEnter;
                MouseMove += OnMouseEnter;
                MouseLeave += OnMouseLeave;

                storyboard.Begin();
            });

            eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Subscribe(() =>
            {
                Close();
            });

            // fades the window out over 5 seconds, then it closes
            var stackOverflowAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(5)
            };

            // The fade drives this window's Opacity from 1 to 0.
            Storyboard.SetTarget(stackOverflowAnimation, this);
            Storyboard.SetTargetProperty(stackOverflowAnimation, new PropertyPath(OpacityProperty));

            // The storyboard is created after the subscriptions, which is possible because their
            // handlers only read it once an event is published.
            storyboard = new Storyboard();
            storyboard.Completed += Storyboard_Completed;
            storyboard.Children.Add(stackOverflowAnimation);

            Loaded += OnLoad;
        }

        private int leaveVersion;

        private async void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Each mouse leave waits 5 seconds and then begins the fade again from full opacity,
            // unless the pointer has come back over the card in the meantime.
            var version = ++leaveVersion;
            await Task.Delay(5000);
            if (version != leaveVersion)
                return;
            storyboard.Begin();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // This runs on both MouseEnter and MouseMove, so movement over the card keeps the fade
            // stopped.
            leaveVersion++;
            storyboard.Stop();
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private async void Storyboard_Completed(object sender, EventArgs e)
        {
            // Closing waits half a second after the fade ends.
            await Task.Delay(500);
            Close();
        }
    }
}
