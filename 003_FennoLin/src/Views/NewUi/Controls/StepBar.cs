/*
 * Draws a horizontal row of three numbered dots with labels and connecting lines, rebuilt from
 * scratch whenever Step changes. Steps before Step show a filled dot with a white check, the
 * current step a filled dot with a white number, and later steps an outlined dot with a muted
 * number. Colors come from the shared Palette at build time, so a dark-mode flip appears only on
 * the next rebuild.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Services.Localization;

namespace FennoLin.Views.NewUi.Controls
{
    // 1 Scan - 2 Detect - 3 Repair, with done/current/next states, for the
    // Home guide. Bound to Step (1..3).
    public class StepBar : StackPanel
    {
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register(nameof(Step), typeof(int), typeof(StepBar),
                new PropertyMetadata(1, (d, e) => ((StepBar)d).Build()));

        public int Step { get => (int)GetValue(StepProperty); set => SetValue(StepProperty, value); }

        /// <summary>
        /// Each access creates a new frozen brush for the current mode, so Build picks up whichever
        /// mode is active when it runs.
        /// </summary>
        private static Brush Accent => Palette.Brush("#2563EB");
        private static Brush Border => Palette.Brush("#E8EAED");
        private static Brush Muted  => Palette.Brush("#9CA3AF");

        public StepBar()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Center;
            // Builds once for the default Step of 1, because the change callback does not run for
            // a default value.
            Build();
        }

        private void Build()
        {
            Children.Clear();
            var names = new[] { Loc.T("Home.Steps.Scan"), Loc.T("Home.Steps.Detect"), Loc.T("Home.Steps.Repair") };
            for (int n = 1; n <= 3; n++)
            {
                // Values outside 1..3 are not rejected: Step 0 marks every step as upcoming, and
                // Step 4 or more marks all three done with none current.
                bool done = n < Step, cur = n == Step;
                var dot = new Grid { Width = 26, Height = 26, FlowDirection = System.Windows.FlowDirection.LeftToRight };
                dot.Children.Add(new Ellipse
                {
                    Fill = (done || cur) ? Accent : Palette.Brush("#FFFFFF"),
                    Stroke = (done || cur) ? Accent : Border, StrokeThickness = 2
                });
                if (done)
                    dot.Children.Add(new Path
                    {
                        Data = Geometry.Parse("M8 13 L11.5 16.5 L18 9.5"),
                        Stroke = Brushes.White, StrokeThickness = 2,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    });
                else
                    dot.Children.Add(new TextBlock
                    {
                        Text = n.ToString(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = cur ? Brushes.White : Muted,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    });
                Children.Add(dot);

                Children.Add(new TextBlock
                {
                    Text = names[n - 1], Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12.5, FontWeight = cur ? FontWeights.SemiBold : FontWeights.Medium,
                    Foreground = (done || cur) ? Accent : Muted,
                });

                // A connector follows only the first two steps and turns accent once the step on
                // its left is done; with Step 2 the first line is accent and the second uses the
                // border color.
                if (n < 3)
                    Children.Add(new System.Windows.Controls.Border
                    {
                        Width = 80, Height = 2, Margin = new Thickness(12, 0, 12, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = (n < Step) ? Accent : Border,
                    });
            }
        }
    }
}
