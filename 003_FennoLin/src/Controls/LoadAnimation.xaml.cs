/*
 * Runs an endless ripple on two named ellipses from the control's markup. The constructor builds
 * one storyboard per ellipse through SetEllipseAnimation. Each storyboard grows its ellipse from 5
 * to 200 in width and height while fading its opacity from 1 to 0 over two seconds, and the second
 * one starts a second later. Both storyboards start only once the control has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FennoLin.Controls
{
    /// <summary>
    /// Interaction logic for LoadAnimation.xaml
    /// </summary>
    public partial class LoadAnimation : UserControl
    {
        /// <summary>
        /// There is one storyboard per ellipse, kept as fields so the Loaded handler can start the
        /// ones the constructor built.
        /// </summary>
        Storyboard myStoryboard, myStoryboard2;
        public LoadAnimation()
        {
            InitializeComponent();
            myStoryboard = new Storyboard();
            myStoryboard2 = new Storyboard();
            SetEllipseAnimation(myStoryboard, ell.Name, TimeSpan.FromSeconds(0));
            // A one-second BeginTime against a two-second cycle keeps the ellipses half a cycle
            // apart: at 1.5 s the first is 75% through its run and the second 25%.
            SetEllipseAnimation(myStoryboard2, ell2.Name, TimeSpan.FromSeconds(1));
            Loaded += MainWindow_Loaded;
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Begin(this) resolves the target names in this control's name scope, which is why the
            // animations refer to the ellipses by Name.
            myStoryboard.Begin(this);
            myStoryboard2.Begin(this);
        }
        public void SetEllipseAnimation(Storyboard storyboard, string name, TimeSpan beginTime)
        {
            DoubleAnimation da = new DoubleAnimation();
            da.From = 1;
            da.To = 0;
            da.Duration = new Duration(TimeSpan.FromSeconds(2));
            // With AutoReverse off and a Forever repeat, each cycle jumps back to From, so the
            // ellipse restarts small and opaque instead of shrinking back.
            da.AutoReverse = false;
            da.RepeatBehavior = RepeatBehavior.Forever;
            da.BeginTime = beginTime;

            DoubleAnimation daWidth = new DoubleAnimation();
            daWidth.From = 5;
            daWidth.To = 200;
            daWidth.Duration = new Duration(TimeSpan.FromSeconds(2));
            daWidth.AutoReverse = false;
            daWidth.RepeatBehavior = RepeatBehavior.Forever;
            daWidth.BeginTime = beginTime;

            DoubleAnimation daHeight = new DoubleAnimation();
            daHeight.From = 5;
            daHeight.To = 200;
            daHeight.Duration = new Duration(TimeSpan.FromSeconds(2));
            daHeight.AutoReverse = false;
            daHeight.RepeatBehavior = RepeatBehavior.Forever;
            daHeight.BeginTime = beginTime;

            storyboard.Children.Add(da);
            storyboard.Children.Add(daWidth);
            storyboard.Children.Add(daHeight);
            Storyboard.SetTargetName(da, name);
            Storyboard.SetTargetProperty(da, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTargetName(daWidth, name);
            Storyboard.SetTargetProperty(daWidth, new PropertyPath(FrameworkElement.WidthProperty));
            Storyboard.SetTargetName(daHeight, name);
            Storyboard.SetTargetProperty(daHeight, new PropertyPath(FrameworkElement.HeightProperty));
        }
    }
}
