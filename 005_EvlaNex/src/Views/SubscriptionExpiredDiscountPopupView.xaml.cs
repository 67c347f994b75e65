using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Prism.Events;
using FennoLin.Utils;
using EvlaNex.Events;
using Random = System.Random;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionExpiredDiscountPopupView.xaml
    /// </summary>
    public partial class SubscriptionExpiredDiscountPopupView : Window
    {
        private readonly Storyboard storyboard;

        public SubscriptionExpiredDiscountPopupView(IEventAggregator eventAggregator)
        {
            this.InitializeComponent();
            eventAggregator.GetEvent<CloseWindowEvent>().Subscribe(() =>
            {
                this.MouseEnter += this.OnMouseEnter;
                this.MouseMove += this.OnMouseEnter;
                this.MouseLeave += this.OnMouseLeave;
                this.storyboard.Begin();
            });
            eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Subscribe(this.Close);

            var myDoubleAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromSeconds(5),
            };


            Storyboard.SetTarget(myDoubleAnimation, this);
            Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath(OpacityProperty));
            this.storyboard = new Storyboard();
            this.storyboard.Completed += this.Storyboard_Completed;
            this.storyboard.Children.Add(myDoubleAnimation);
            this.Loaded += this.OnLoad;
        }

        private async void OnMouseLeave(object sender, MouseEventArgs e)
        {
            await Task.Delay(5000);
            if (!this.IsMouseOver)
                this.storyboard.Begin();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            this.storyboard.Stop();
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private async void Storyboard_Completed(object sender, EventArgs e)
        {
            await Task.Delay(500);
            this.Close();
        }
    }
}
