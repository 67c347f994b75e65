/*
 * Asks the user to confirm before a drive is overwritten and reports whether they chose to wipe.
 * Ask builds the window, centres it on a visible owner, blocks in ShowDialog, then returns the
 * private _wipe flag. Only the Wipe button's handler sets that flag to true. The layout is built
 * in code: a warning badge, a localized title and text, and two buttons. Cancel is both IsDefault
 * and IsCancel, so Enter and Escape both close without wiping, and closing from the title bar also
 * leaves the flag false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Services.Localization;

namespace FennoLin.Views.NewUi
{
    // Asks before overwriting an SSD with zeros. Modal, with Cancel as the safe default —
    // pressing Enter must never wipe a drive.
    public class SsdWarningWindow : Window
    {
        /// <summary>
        /// Starts false and becomes true only in the Wipe handler, so every other way of closing
        /// the dialog reads as "do not wipe".
        /// </summary>
        bool _wipe;

        public static bool Ask(Window owner)
        {
            var w = new SsdWarningWindow();
            // The owner is used only when it is visible; otherwise the dialog keeps the
            // CenterScreen placement set in the constructor.
            if (owner != null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            w.ShowDialog();
            // ShowDialog has returned by this point, so _wipe holds the final answer.
            return w._wipe;
        }

        static SolidColorBrush B(string hex) => Palette.Brush(hex);

        SsdWarningWindow()
        {
            Title = "DraleRel";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Mirrors the whole layout, including the button order, when Loc reports a
            // right-to-left language.
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily("Segoe UI");
            Background = Palette.Brush("#FFFFFF");

            // The fixed width combined with SizeToContent means longer localized text makes the
            // window taller, not wider.
            var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 22), Width = 400 };

            var warn = new Grid { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Center,
                                  Margin = new Thickness(0, 0, 0, 12) };
            warn.Children.Add(new System.Windows.Shapes.Ellipse { Fill = B("#FEF3C7") });
            warn.Children.Add(new TextBlock { Text = "!", FontSize = 24, FontWeight = FontWeights.Bold,
                                              Foreground = B("#D97706"),
                                              HorizontalAlignment = HorizontalAlignment.Center,
                                              VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(warn);

            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("Tools.DriveShredder.Ssd.Title"), FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = B("#1A1D23"), HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("Tools.DriveShredder.Ssd.Text"), FontSize = 13, Foreground = B("#4B5563"),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 18)
            });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                                           HorizontalAlignment = HorizontalAlignment.Center };
            // Having both IsDefault and IsCancel on Cancel sends Enter and Escape to this button.
            var cancel = new Button { Content = Loc.T("Tools.DriveShredder.Ssd.Cancel"), FontSize = 14,
                                      FontWeight = FontWeights.SemiBold, Padding = new Thickness(22, 9, 22, 9),
                                      Background = B("#2563EB"), Foreground = Brushes.White,
                                      BorderBrush = B("#2563EB"), IsDefault = true, IsCancel = true,
                                      Margin = new Thickness(0, 0, 10, 0) };
            // Wipe is neither default nor cancel, so no Enter or Escape press reaches it.
            var wipe = new Button { Content = Loc.T("Tools.DriveShredder.Ssd.Wipe"), FontSize = 13.5,
                                    Padding = new Thickness(16, 9, 16, 9), Background = Palette.Brush("#FFFFFF"),
                                    Foreground = B("#1A1D23"), BorderBrush = B("#D1D5DB") };
            Controls.ThemeButtons.Use(cancel, "BtnPrimary");
            Controls.ThemeButtons.Use(wipe, "BtnSecondary");
            // These ids give UI automation fixed names that do not change with the localized
            // captions.
            System.Windows.Automation.AutomationProperties.SetAutomationId(cancel, "Ssd_cancel");
            System.Windows.Automation.AutomationProperties.SetAutomationId(wipe, "Ssd_wipe");
            // Close ends ShowDialog, so Ask returns right after either handler runs.
            cancel.Click += delegate { _wipe = false; Close(); };
            wipe.Click += delegate { _wipe = true; Close(); };
            buttons.Children.Add(cancel);
            buttons.Children.Add(wipe);
            panel.Children.Add(buttons);

            Content = panel;
        }
    }
}
