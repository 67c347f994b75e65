/*
 * Renders everything in OnRender with no child elements, and all four properties are marked
 * AffectsRender, so changing any of them redraws. The stroke is centred on a radius chosen so its
 * outer edge touches the shorter side of the element. Percent is clamped, with 0 drawing only the
 * track and 100 drawing a full circle in the arc brush, because a single arc cannot end at its own
 * start point.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FennoLin.Views.NewUi.Controls
{
    // Progress ring drawn in code: a track circle plus an arc that starts at
    // 12 o'clock and sweeps clockwise by Percent (0..100).
    public class RingArc : FrameworkElement
    {
        public static readonly DependencyProperty PercentProperty =
            DependencyProperty.Register(nameof(Percent), typeof(double), typeof(RingArc),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingArc),
                new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Default brushes are created once in metadata and shared by every ring that sets none of
        /// its own; they do not follow dark mode.
        /// </summary>
        public static readonly DependencyProperty ArcBrushProperty =
            DependencyProperty.Register(nameof(ArcBrush), typeof(Brush), typeof(RingArc),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)), FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrackBrushProperty =
            DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(RingArc),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xED)), FrameworkPropertyMetadataOptions.AffectsRender));

        public double Percent { get => (double)GetValue(PercentProperty); set => SetValue(PercentProperty, value); }
        public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
        public Brush ArcBrush { get => (Brush)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }
        public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            double th = Thickness;
            // Subtracting the stroke width keeps the stroke inside the element: a 100x80 ring with
            // thickness 6 gets r = 37, so the stroke spans 34 to 40 from the centre.
            double r = (Math.Min(ActualWidth, ActualHeight) - th) / 2;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            dc.DrawEllipse(null, new Pen(TrackBrush, th), center, r, r);

            double pct = Math.Max(0, Math.Min(100, Percent));
            if (pct <= 0) return;
            if (pct >= 100) { dc.DrawEllipse(null, new Pen(ArcBrush, th), center, r, r); return; }

            double sweepDeg = pct / 100.0 * 360.0;
            var start = new Point(center.X, center.Y - r);
            // Angles run from the positive x axis with y pointing down, so subtracting 90 degrees
            // starts at the top; 25 percent gives a 90-degree sweep, endAngle 0, and an end point
            // at 3 o'clock.
            double endAngle = (sweepDeg - 90) * Math.PI / 180.0;
            var end = new Point(center.X + r * Math.Cos(endAngle), center.Y + r * Math.Sin(endAngle));

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(start, false, false);
                // The large-arc flag is set past 180 degrees, because otherwise ArcTo takes the
                // shorter of the two arcs between the points.
                ctx.ArcTo(end, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(ArcBrush, th), geo);
        }
    }
}
