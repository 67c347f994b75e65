/*
 * Code-behind for a popup that places itself at the bottom-right corner of the desktop when
 * loaded. Publishing CloseWindowEvent starts a 5-second opacity fade and only then wires up the
 * mouse handlers: entering or moving over the window stops the fade, and leaving starts it again
 * after 5 seconds. The window closes half a second after the fade completes, and
 * CloseWindowInstantlyEvent closes it at once.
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
    /// Interaction logic for AppUinstalledPopupView.xaml
    /// </summary>
    public partial class AppUinstalledPopupView : Window
    {
        private Storyboard storyboard;

        public AppUinstalledPopupView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            // The mouse handlers are attached only when the close event arrives, so hovering has
            // no effect before the fade has started.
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
            var closeAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(5)
            };

            // The animation targets the window's own Opacity, from fully visible (1) to
            // transparent (0).
            Storyboard.SetTarget(closeAnimation, this);
            Storyboard.SetTargetProperty(closeAnimation, new PropertyPath(OpacityProperty));

            // The subscriptions above only read storyboard when an event fires, after it has been
            // assigned here.
            storyboard = new Storyboard();
            storyboard.Completed += Storyboard_Completed;
            storyboard.Children.Add(closeAnimation);

            Loaded += OnLoad;
        }

        private async void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Waits 5 seconds after the pointer leaves, then restarts the fade from full opacity
            // unless the pointer is back over the window.
            await Task.Delay(5000);
            if (!IsMouseOver)
                storyboard.Begin();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // MouseMove is wired to this handler too, so the fade keeps being stopped while the
            // pointer moves over the window.
            storyboard.Stop();
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private async void Storyboard_Completed(object sender, EventArgs e)
        {
            // The close comes 500 ms after the fade finishes.
            await Task.Delay(500);
            Close();
        }
    }
}
