/*
 * Asks the user what to do when browsers are open before cleaning, and returns the answer as a
 * Choice. Ask builds the window, shows it modally, and then reads the private _choice field, which
 * each of the three buttons sets just before closing. The flags only change wording. hijackOnly
 * swaps the title, the text and the first two buttons' captions for another set, and tabsComeBack
 * picks which note about tabs is shown. Each name in the list becomes one rounded pill.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Services.Localization;
using FennoLin.Views.NewUi.Controls;

namespace FennoLin.Views.NewUi
{
    /// <summary>
    /// Ask is the only way to show this window, since the constructor is private.
    /// </summary>
    public class BrowsersOpenWindow : Window
    {
        /// <summary>
        /// Cancel comes first and is also _choice's starting value, so any close that no button
        /// handled reports Cancel.
        /// </summary>
        public enum Choice
        {
            Cancel,
            CloseAndClean,
            Skip,
        }

        public static Choice Ask(Window owner, IList<string> browserNames, bool tabsComeBack, bool hijackOnly = false)
        {
            var w = new BrowsersOpenWindow(browserNames, tabsComeBack, hijackOnly);
            // Only a visible owner is attached and centred on; otherwise the window stays centred
            // on the screen.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            w.ShowDialog();
            return w._choice;
        }

        private static SolidColorBrush B(string hex)
        {
            return Palette.Brush(hex);
        }

        /// <summary>
        /// Starts as Cancel, so closing with the title-bar button or Alt+F4 returns Cancel.
        /// </summary>
        private Choice _choice = Choice.Cancel;

        private BrowsersOpenWindow(IList<string> names, bool tabsComeBack, bool hijackOnly = false)
        {
            Title = "DraleRel";
            // The panel's fixed 420 width plus its margins sets the window width, and the height
            // follows the number of pill rows and the wrapped text.
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily("Segoe UI");
            Background = Palette.Brush("#FFFFFF");

            var outer = new StackPanel { Margin = new Thickness(28, 24, 28, 22), Width = 420 };

            var icon = new Grid { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            icon.Children.Add(new System.Windows.Shapes.Ellipse { Fill = B("#FEF3C7") });
            icon.Children.Add(new TextBlock
            {
                Text = "!", FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = B("#D97706"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });
            outer.Children.Add(icon);

            outer.Children.Add(new TextBlock
            {
                Text = Loc.T(hijackOnly ? "Scan.Browsers.HijackTitle" : "Scan.Browsers.Title"), FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = B("#1A1D23"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            });
            outer.Children.Add(new TextBlock
            {
                Text = Loc.T(hijackOnly ? "Scan.Browsers.HijackText" : "Scan.Browsers.Text"), FontSize = 13,
                Foreground = B("#4B5563"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 14),
            });

            var wrap = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            // names must not be null; an empty list gives an empty panel, and the rest of the
            // prompt still shows.
            foreach (string n in names)
            {
                var pill = new StackPanel { Orientation = Orientation.Horizontal };
                pill.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 7, Height = 7, Fill = B("#F59E0B"), Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                pill.Children.Add(new TextBlock { Text = n, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B("#1A1D23") });
                wrap.Children.Add(new Border
                {
                    Child = pill, Background = B("#F3F4F6"), CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(4),
                });
            }
            outer.Children.Add(wrap);

            outer.Children.Add(new TextBlock
            {
                Text = Loc.T(tabsComeBack ? "Scan.Browsers.TabsBack" : "Scan.Browsers.TabsReopen"), FontSize = 12.5,
                Foreground = B("#6B7280"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18),
            });

            // IsDefault lets Enter choose CloseAndClean.
            var closeAndClean = new Button
            {
                Content = Loc.T(hijackOnly ? "Scan.Browsers.HijackClose" : "Scan.Browsers.Close"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(16, 10, 16, 10), Background = B("#2563EB"), Foreground = Brushes.White,
                BorderBrush = B("#2563EB"), IsDefault = true, Margin = new Thickness(0, 0, 0, 8),
            };
            var skip = new Button
            {
                Content = Loc.T(hijackOnly ? "Scan.Browsers.HijackSkip" : "Scan.Browsers.Skip"), FontSize = 13.5, Padding = new Thickness(16, 9, 16, 9),
                Background = Palette.Brush("#FFFFFF"), Foreground = B("#1A1D23"), BorderBrush = B("#D1D5DB"), Margin = new Thickness(0, 0, 0, 6),
            };
            // IsCancel lets Escape press this button, which sets Cancel explicitly.
            var cancelLink = new Button
            {
                Content = Loc.T("Scan.Browsers.Cancel"), FontSize = 13, Padding = new Thickness(10, 6, 10, 6),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = B("#6B7280"),
                IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center,
            };

            ThemeButtons.Use(closeAndClean, "BtnPrimary");
            ThemeButtons.Use(skip, "BtnSecondary");

            // Stable selectors for UI tests.
            AutomationProperties.SetAutomationId(closeAndClean, "Browsers_Close");
            AutomationProperties.SetAutomationId(skip, "Browsers_Skip");

            // Each handler sets _choice before Close, because Ask reads it as soon as ShowDialog
            // returns.
            closeAndClean.Click += delegate { _choice = Choice.CloseAndClean; Close(); };
            skip.Click += delegate { _choice = Choice.Skip; Close(); };
            cancelLink.Click += delegate { _choice = Choice.Cancel; Close(); };

            outer.Children.Add(closeAndClean);
            outer.Children.Add(skip);
            outer.Children.Add(cancelLink);

            Content = outer;
        }
    }
}
