/*
 * Builds a fixed-width dialog entirely in code, with three stage panels stacked in one grid cell
 * so that only the visible one takes space. Its colors come from a private light or dark palette
 * chosen once from the constructor argument, so it does not follow later theme switches. The
 * caller drives it: SetProgress feeds the percentage to the bar and its label, Show swaps to the
 * success or failure panel, and the TryAgain delegate runs when the failure panel's button is
 * clicked.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Services.Localization;

namespace FennoLin.Views.NewUi
{
    // The themed window the Pro upgrade runs in. One window, three internal
    // stages: the download, the result (Pro live), and the failure (with Try again).
    public class UpgradeWindow : Window
    {
        public enum Stage { Downloading, Done, Failed }

        public bool IsDark { get; }
        /// <summary>
        /// Set only by Show; before any call it holds the enum default Downloading, which matches
        /// the panel shown at start.
        /// </summary>
        public Stage Current { get; private set; }
        private readonly Palette _p;

        /// <summary>
        /// A plain field rather than an event: assigning replaces the previous handler, and while
        /// it is null the button does nothing.
        /// </summary>
        public Action TryAgain;  // invoked by the Try again button

        private readonly StackPanel _downloading, _done, _failed;
        private readonly Border _fill;
        private readonly Grid _bar;
        private readonly TextBlock _percent;
        private double _value;

        public UpgradeWindow(bool dark)
        {
            IsDark = dark;
            // Palette here is this class's nested type below, not the shared theme class, so the
            // colors stay fixed for the window's life.
            _p = dark ? Dark : Light;

            Title = "DraleRel Pro";
            // Height follows the content, so switching stages resizes the window vertically to fit
            // the newly visible panel.
            SizeToContent = SizeToContent.Height;
            Width = 440;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily("Segoe UI");
            Background = _p.Bg;

            // Merging the theme lets Primary find the BtnPrimary style; if loading throws, the
            // error is swallowed and Primary falls back to fixed colors.
            try { Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraleRel;component/Views/NewUi/Theme.xaml", UriKind.Relative) }); }
            catch (Exception) { }
            // The native handle exists only from SourceInitialized on, so the title-bar change
            // waits for this event.
            SourceInitialized += (s, e) => { if (IsDark) DarkTitleBar(this); };

            var root = new Grid { Margin = new Thickness(28, 24, 28, 24) };

            // ---- Downloading ----
            _downloading = new StackPanel();
            _downloading.Children.Add(Heading(Loc.T("Options.Upgrade.Window.Title"), "Upgrade_title"));
            // ClipToBounds keeps the fill inside the track; a height of 8 with corner radius 4
            // gives rounded ends.
            _bar = new Grid { Height = 8, Margin = new Thickness(0, 18, 0, 10), ClipToBounds = true };
            _bar.Children.Add(new Border { Background = _p.Track, CornerRadius = new CornerRadius(4) }); // track
            _fill = new Border { Background = _p.Fill, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            _bar.Children.Add(_fill);
            // ActualWidth is zero until layout, so the fill width is recomputed from the stored
            // percentage on every size change, including the first.
            _bar.SizeChanged += (s, e) => Redraw();
            _downloading.Children.Add(_bar);
            _percent = Body("", 0);
            _percent.TextAlignment = TextAlignment.Left;
            AutomationProperties.SetAutomationId(_percent, "Upgrade_progress");
            _downloading.Children.Add(_percent);
            root.Children.Add(_downloading);

            // ---- Done ----
            _done = new StackPanel { Visibility = Visibility.Collapsed };
            _done.Children.Add(Icon(_p.OkCircle, true));
            _done.Children.Add(Heading(Loc.T("Options.Upgrade.ProNow.Title"), "ProNow_title", center: true));
            _done.Children.Add(Body(Loc.T("Options.Upgrade.ProNow.Done"), 18, center: true));
            var okBtn = Primary(Loc.T("Options.Upgrade.ProNow.Ok"), "ProNow_Ok");
            okBtn.IsDefault = true;
            okBtn.Click += (s, e) => Close();
            _done.Children.Add(okBtn);
            root.Children.Add(_done);

            // ---- Failed ----
            _failed = new StackPanel { Visibility = Visibility.Collapsed };
            _failed.Children.Add(Icon(_p.WarnCircle, false));
            _failed.Children.Add(Heading(Loc.T("Options.Upgrade.Window.FailedTitle"), "Upgrade_failedTitle", center: true));
            _failed.Children.Add(Body(Loc.T("Options.Upgrade.Window.FailedText"), 18, center: true));
            var tryBtn = Primary(Loc.T("Options.Upgrade.Window.TryAgain"), "Upgrade_tryAgain");
            // The window stays on the failure panel after the delegate runs; the handler has to
            // call Show and SetProgress to bring back the download view.
            tryBtn.Click += (s, e) => TryAgain?.Invoke();
            _failed.Children.Add(tryBtn);
            root.Children.Add(_failed);

            Content = root;
            SetProgress(0);
        }

        private TextBlock Heading(string text, string id, bool center = false)
        {
            var t = new TextBlock { Text = text, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = _p.Title, TextWrapping = TextWrapping.Wrap };
            t.HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            t.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
            AutomationProperties.SetAutomationId(t, id);
            return t;
        }

        /// <summary>
        /// bottom sets only the bottom margin, spacing the text from whatever follows; the percent
        /// label passes 0.
        /// </summary>
        private TextBlock Body(string text, double bottom, bool center = false)
        {
            return new TextBlock
            {
                Text = text, FontSize = 13, Foreground = _p.Text, TextWrapping = TextWrapping.Wrap,
                TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
                Margin = new Thickness(0, 8, 0, bottom)
            };
        }

        private Grid Icon(Brush circle, bool check)
        {
            // Forced left-to-right so the fixed coordinates below keep their shape under a
            // right-to-left window instead of being mirrored.
            var g = new Grid { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12), FlowDirection = FlowDirection.LeftToRight };
            g.Children.Add(new Ellipse { Fill = circle });
            if (check)
                g.Children.Add(new Polyline
                {
                    Points = new PointCollection { new Point(15, 25), new Point(21, 31), new Point(33, 18) },
                    Stroke = _p.OkMark, StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
                });
            else
            {
                // The stroke is centred on x=24 of the 48-pixel badge; the dot is placed by margin
                // so its centre lands at 21.8+2.2=24, 31.5+2.2=33.7, just below the stroke.
                g.Children.Add(new Line { X1 = 24, Y1 = 14, X2 = 24, Y2 = 27, Stroke = _p.WarnMark, StrokeThickness = 3.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
                g.Children.Add(new Ellipse { Width = 4.4, Height = 4.4, Fill = _p.WarnMark, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(21.8, 31.5, 0, 0) });
            }
            return g;
        }

        private Button Primary(string text, string id)
        {
            var b = new Button { Content = text, FontSize = 14, Padding = new Thickness(16, 11, 16, 11), HorizontalAlignment = HorizontalAlignment.Stretch };
            // Without the themed style it paints the light-mode blue with white text, whatever the
            // window's palette.
            if (TryFindResource("BtnPrimary") is Style s) b.Style = s; else { b.Background = B("#2563EB"); b.Foreground = Brushes.White; }
            AutomationProperties.SetAutomationId(b, id);
            return b;
        }

        /// <summary>
        /// Fill width is the stored percentage of the bar's width, kept within 0..width; for
        /// example a 384-pixel bar at 25 gives 96. A width of 0 before layout leaves the fill empty
        /// until SizeChanged fires.
        /// </summary>
        private void Redraw()
        {
            double w = _bar.ActualWidth;
            _fill.Width = w <= 0 ? 0 : Math.Max(0, Math.Min(w, w * _value / 100.0));
        }

        public void SetProgress(double percent)
        {
            // Redraw also clamps the pixel width, so the fill cannot exceed the track whatever
            // Clamp returns.
            _value = Services.Utils.ProUpgradeText.Clamp(percent);
            _percent.Text = Services.Utils.ProUpgradeText.Downloading(_value);
            Redraw();
        }

        /// <summary>
        /// Exactly one panel is visible afterwards. The progress value and text are kept, so
        /// returning to Downloading shows the last percentage rather than zero.
        /// </summary>
        public void Show(Stage s)
        {
            Current = s;
            _downloading.Visibility = s == Stage.Downloading ? Visibility.Visible : Visibility.Collapsed;
            _done.Visibility = s == Stage.Done ? Visibility.Visible : Visibility.Collapsed;
            _failed.Visibility = s == Stage.Failed ? Visibility.Visible : Visibility.Collapsed;
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        private static void DarkTitleBar(Window w)
        {
            try
            {
                var hwnd = new WindowInteropHelper(w).Handle;
                int on = 1;
                // Attribute 20 is tried first and 19 only when that call returns nonzero. Any
                // exception, such as a missing dwmapi, is swallowed and the default title bar
                // stays.
                if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0) DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
            }
            catch (Exception) { }
        }

        // Light and dark colors for this window.
        private sealed class Palette
        {
            public Brush Bg, Title, Text, Track, Fill, OkCircle, OkMark, WarnCircle, WarnMark;
        }

        private static readonly Palette Light = new Palette
        {
            Bg = B("#FFFFFF"), Title = B("#1A1D23"), Text = B("#4B5563"), Track = B("#E5E7EB"), Fill = B("#2563EB"),
            OkCircle = B("#ECFDF5"), OkMark = B("#10B981"), WarnCircle = B("#FFFBEB"), WarnMark = B("#F59E0B"),
        };
        private static readonly Palette Dark = new Palette
        {
            Bg = B("#202124"), Title = B("#F3F4F6"), Text = B("#C9CDD4"), Track = B("#3A3F47"), Fill = B("#3B82F6"),
            OkCircle = B("#0F3B2E"), OkMark = B("#34D399"), WarnCircle = B("#3D2E0A"), WarnMark = B("#FBBF24"),
        };
        /// <summary>
        /// Frozen so the static brushes shared by every window instance are read-only and usable
        /// across threads.
        /// </summary>
        private static SolidColorBrush B(string hex) { var b = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex); b.Freeze(); return b; }
    }
}
