using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Prism.Events;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.Views {
    public partial class PopupNewYearView {
        private Storyboard storyboard;

        public PopupNewYearView(IEventAggregator eventAggregator) {
            InitializeComponent();

            eventAggregator.GetEvent<CloseWindowEvent>().Subscribe(() => {
                MouseEnter += OnMouseEnter;
                MouseMove  += OnMouseEnter;
                MouseLeave += OnMouseLeave;
                storyboard.Begin();
            });

            eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Subscribe(() => {
                Close();
            });

            var animation = new DoubleAnimation {
                From = 1.0, To = 0.0, Duration = TimeSpan.FromSeconds(5.0)
            };

            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));

            storyboard = new Storyboard();
            storyboard.Completed += Storyboard_Completed;
            storyboard.Children.Add(animation);

            Loaded += OnLoad;
        }

        private async void OnMouseLeave(object sender, MouseEventArgs e) {
            await Task.Delay(TimeSpan.FromSeconds(5.0));
            if (!IsMouseOver)
                storyboard.Begin();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e) {
            storyboard.Stop();
        }

        private async void OnLoad(object sender, RoutedEventArgs e) {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private async void Storyboard_Completed(object sender, EventArgs e) {
            await Task.Delay(TimeSpan.FromMilliseconds(500.0));
            Close();
        }
    }
}
