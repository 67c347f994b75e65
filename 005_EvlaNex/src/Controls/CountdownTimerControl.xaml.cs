using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvlaNex.Controls
{
    /// <summary>
    /// Interaction logic for CountdownTimerControl.xaml
    /// </summary>
    public partial class CountdownTimerControl : UserControl
    {
        public static readonly DependencyProperty TimeLeftProperty = DependencyProperty.Register("TimeLeft", typeof(int), typeof(CountdownTimerControl), new PropertyMetadata(30, OnTimeLeftChanged));

        public int TimeLeft
        {
            get => (int)GetValue(TimeLeftProperty);
            set => SetValue(TimeLeftProperty, value);
        }



        public CountdownTimerControl()
        {
            InitializeComponent();
            RenderArc();
        }

        private static void OnTimeLeftChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as CountdownTimerControl;
            control?.RenderArc();
        }


        private void RenderArc()
        {
            // we show time on circle which diameter is 48
            var radius = 24.0;

            // ArcSegment.IsLargeArc works wrong for 360 degree, we have to to simulate that we are showing the picture
            double alpha = TimeLeft / 30.0 * 359.9999;

            // starting point (we need circle to start from 12 instead from 3 o'clock, thus zero and not 90 degree)
            var startPointClockwiseStart = new Point(radius, 0);
            var arcSegmentPointClockwiseEnd = ComputeCartesianCoordinate(alpha, radius);
 
            arcSegmentPointClockwiseEnd.X += radius;
            arcSegmentPointClockwiseEnd.Y += radius;

            PathFigure.StartPoint = startPointClockwiseStart;
            ArcSegment.Point = arcSegmentPointClockwiseEnd;
            ArcSegment.Size = new Size(radius, radius);
            ArcSegment.IsLargeArc = alpha > 180;
        }

        private Point ComputeCartesianCoordinate(double angle, double radius)
        {
            // start from 12 instead of 3 because we want to count time form one second and not from first minute
            double angleInRadians = (Math.PI / 180) * (angle - 90);

            double x = radius * Math.Cos(angleInRadians);
            double y = radius * Math.Sin(angleInRadians);

            return new Point(x, y);
        }
    }
}
