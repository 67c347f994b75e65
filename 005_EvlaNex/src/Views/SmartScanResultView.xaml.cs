using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using FennoLin;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for SmartScanResultView.xaml
    /// </summary>
    public partial class SmartScanResultView : Window
    {
        private readonly Storyboard storyboard;

        public SmartScanResultView()
        {
            this.InitializeComponent();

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

            this.MouseEnter += this.OnMouseEnter;
            this.MouseMove += this.OnMouseEnter;
            this.MouseLeave += this.OnMouseLeave;
        }

        private async void OnMouseLeave(object sender, MouseEventArgs e)
        {
            await Task.Delay(10000);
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
            await Task.Delay(10000);
            this.storyboard.Begin();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Storyboard_Completed(object sender, EventArgs e)
        {
            await Task.Delay(2000);
            this.Close();
        }
    }
}
