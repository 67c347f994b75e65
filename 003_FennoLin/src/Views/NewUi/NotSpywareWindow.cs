/*
 * Shows a modal dialog that lets the user send a false-positive report for one detection, and
 * returns the report's outcome. Ask either defers to AskOverride or builds the window. The
 * constructor stacks two panels in one layout: the form with comment, e-mail and buttons, and a
 * collapsed result panel. Send checks the e-mail, locks the form and runs Reporter.Report on a
 * pool thread; back on the UI thread, it stores Result and swaps the form for the result. Ask
 * reads Result only after ShowDialog returns, so a window closed before a report finishes yields
 * null.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Services.Localization;
using Services.Reputation;
using FennoLin.Views.NewUi.Controls;

namespace FennoLin.Views.NewUi
{
    /// <summary>
    /// Lets the user report a detection as a false positive, with an optional comment and e-mail address.
    /// </summary>
    public class NotSpywareWindow : Window
    {
        /// <summary>
        /// Kept so Send can hand the same detection to the reporter after the constructor has
        /// returned.
        /// </summary>
        private readonly DetectionRef _d;
        /// <summary>
        /// _form and _done are children of the same panel and only one of them is visible at a
        /// time; only Send's continuation swaps them.
        /// </summary>
        private readonly StackPanel _form;
        private readonly StackPanel _done;
        private readonly TextBox _comment;
        private readonly TextBox _email;
        private readonly TextBlock _emailError;
        private readonly TextBlock _doneText;
        private readonly Button _send;
        private readonly Button _cancel;

        /// <summary>When set, answers <see cref="Ask"/> instead of showing the window.</summary>
        public static Func<DetectionRef, string, FpResult?> AskOverride;

        /// <summary>Asks the user to report d as a false positive and returns the outcome of the report,
        /// or null if the window was closed without sending.</summary>
        public static FpResult? Ask(Window owner, DetectionRef d, string note = null)
        {
            // A null detection returns null before AskOverride is consulted, so the override never
            // sees null.
            if (d == null)
                return null;
            if (AskOverride != null)
                return AskOverride(d, note);
            var w = new NotSpywareWindow(d, note);
            // Only a visible owner is attached and centred on; otherwise the CenterScreen set in
            // the constructor applies.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            w.ShowDialog();
            return w.Result;
        }

        /// <summary>The outcome of the report - null if nothing was sent.</summary>
        public FpResult? Result { get; private set; }

        private static SolidColorBrush B(string hex)
        {
            return Palette.Brush(hex);
        }

        private NotSpywareWindow(DetectionRef d, string note)
        {
            _d = d;
            Title = Loc.T("Engine.FalsePositive.Dialog.Title");
            // Width is fixed at 460 and only the height follows the content, so long paths and
            // names wrap and the window grows downward.
            SizeToContent = SizeToContent.Height;
            Width = 460;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily("Segoe UI");
            Background = Palette.Brush("#FFFFFF");

            var outer = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

            outer.Children.Add(new TextBlock
            {
                Text = Loc.T("Engine.FalsePositive.Dialog.Title"), FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = B("#1A1D23"), TextWrapping = TextWrapping.Wrap,
            });
            outer.Children.Add(new TextBlock
            {
                Text = Loc.T("Engine.FalsePositive.Dialog.Intro"), FontSize = 12.5,
                Foreground = B("#6B7280"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12),
            });

            // Which detection this is about, so there's no question which one they meant.
            var card = new Border
            {
                BorderBrush = B("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 12),
            };
            var cardBody = new StackPanel();
            // Each card line is added only when its value is non-empty, so a detection with no
            // file name, path or name gives an empty card border.
            if (!string.IsNullOrEmpty(d.FileName))
                cardBody.Children.Add(new TextBlock
                {
                    Text = d.FileName, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B("#1A1D23"),
                    TextWrapping = TextWrapping.Wrap,
                });
            if (!string.IsNullOrEmpty(d.Path))
                cardBody.Children.Add(new TextBlock
                {
                    Text = d.Path, FontSize = 11, Foreground = B("#6B7280"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4),
                });
            if (!string.IsNullOrEmpty(d.Name))
                cardBody.Children.Add(new TextBlock
                {
                    Text = Loc.F("Engine.FalsePositive.Dialog.Detected", d.Name), FontSize = 12,
                    Foreground = B("#374151"), TextWrapping = TextWrapping.Wrap,
                });
            card.Child = cardBody;
            outer.Children.Add(card);

            // The question and its answers, so they're replaced once it's been sent instead of stacked
            // on top of one another.
            _form = new StackPanel();
            _form.Children.Add(Label(Loc.T("Engine.FalsePositive.Dialog.Comment")));
            // Because AcceptsReturn is set, Enter inserts a line break here; in the e-mail box,
            // Enter instead presses the default Send button.
            _comment = new TextBox
            {
                FontSize = 13, Padding = new Thickness(8, 6, 8, 6), Height = 64,
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 1000,
                Margin = new Thickness(0, 4, 0, 10),
            };
            Id(_comment, "NotSpyware_Comment");
            _form.Children.Add(_comment);

            _form.Children.Add(Label(Loc.T("Engine.FalsePositive.Dialog.Email")));
            // 254 only caps the length; whether the address is valid is decided by
            // FalsePositiveReporter.EmailOk when Send runs.
            _email = new TextBox
            {
                FontSize = 13, Padding = new Thickness(8, 6, 8, 6), MaxLength = 254,
                Margin = new Thickness(0, 4, 0, 2),
            };
            Id(_email, "NotSpyware_Email");
            _form.Children.Add(_email);
            // Stays collapsed until a Send fails validation, and is hidden again by the next Send
            // that passes.
            _emailError = new TextBlock
            {
                Text = Loc.T("Engine.FalsePositive.Dialog.EmailInvalid"), FontSize = 12, Foreground = B("#EF4444"),
                TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
            };
            _form.Children.Add(_emailError);
            if (!string.IsNullOrEmpty(note))
                _form.Children.Add(new TextBlock
                {
                    Text = note, FontSize = 12, Foreground = B("#6B7280"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0),
                });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            // IsCancel lets Escape close the dialog through this button, leaving Result null.
            _cancel = new Button
            {
                Content = Loc.T("Engine.FalsePositive.Dialog.Cancel"), Padding = new Thickness(16, 7, 16, 7),
                Margin = new Thickness(0, 0, 8, 0), IsCancel = true, MinWidth = 90,
            };
            _send = new Button
            {
                Content = Loc.T("Engine.FalsePositive.Dialog.Send"), Padding = new Thickness(16, 7, 16, 7),
                MinWidth = 120, IsDefault = true, Background = B("#2563EB"), Foreground = Brushes.White,
                BorderBrush = B("#1D4ED8"),
            };
            ThemeButtons.Use(_send, "BtnPrimary");
            ThemeButtons.Use(_cancel, "BtnSecondary");
            Id(_send, "NotSpyware_Send");
            _send.Click += delegate { Send(); };
            buttons.Children.Add(_cancel);
            buttons.Children.Add(_send);
            _form.Children.Add(buttons);

            outer.Children.Add(_form);

            // The result, shown in place of the form once it has been sent.
            _done = new StackPanel { Visibility = Visibility.Collapsed };
            var thanksCard = new Border
            {
                Background = B("#EFF4FF"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
            };
            _doneText = new TextBlock
            {
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = B("#1A1D23"),
                TextWrapping = TextWrapping.Wrap,
            };
            Id(_doneText, "NotSpyware_Result");
            thanksCard.Child = _doneText;
            _done.Children.Add(thanksCard);
            // Also IsCancel, so once the result is showing, Escape closes the window through this
            // button.
            var closeDone = new Button
            {
                Content = Loc.T("Engine.FalsePositive.Dialog.Close"), Padding = new Thickness(16, 7, 16, 7),
                MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0),
                IsCancel = true,
            };
            Id(closeDone, "NotSpyware_Close");
            closeDone.Click += delegate { Close(); };
            _done.Children.Add(closeDone);
            outer.Children.Add(_done);

            Content = outer;
            // Focus is set once the window has loaded, because the comment box can't take focus
            // before it is shown.
            Loaded += delegate { _comment.Focus(); };
        }

        private static TextBlock Label(string t)
        {
            return new TextBlock { Text = t, FontSize = 12.5, Foreground = B("#374151"), TextWrapping = TextWrapping.Wrap };
        }

        private static void Id(DependencyObject o, string id)
        {
            AutomationProperties.SetAutomationId(o, id);
        }

        private void Send()
        {
            // An invalid address stops here with nothing disabled, so the user can correct it and
            // press Send again.
            if (!FalsePositiveReporter.EmailOk(_email.Text))
            {
                _emailError.Visibility = Visibility.Visible;
                _email.Focus();
                return;
            }
            _emailError.Visibility = Visibility.Collapsed;
            // Disabling Send and Cancel keeps a second report from starting while this one runs;
            // the window's own close button still works.
            _send.IsEnabled = false;
            _cancel.IsEnabled = false;
            _comment.IsEnabled = false;
            _email.IsEnabled = false;
            _send.Content = Loc.T("Engine.FalsePositive.Dialog.Sending");
            // The detection and both texts are copied on the UI thread, because WPF controls can't
            // be read from the pool thread the report runs on.
            DetectionRef d = _d;
            string comment = _comment.Text;
            string email = _email.Text;
            System.Threading.Tasks.Task.Run(() =>
            {
                FpResult r;
                try
                {
                    r = Reporter.Report(d, comment, email);
                }
                catch (Exception)
                {
                    // Any exception from the reporter becomes CouldNotSend, so reading t.Result in
                    // the continuation never rethrows.
                    r = FpResult.CouldNotSend;
                }
                return r;
            }).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                // The continuation runs on a pool thread, so these updates are queued to the
                // window's dispatcher, and Result and the panels are only changed on the UI
                // thread.
                Result = t.Result;
                _doneText.Text = FalsePositiveReporter.MessageFor(t.Result);
                _form.Visibility = Visibility.Collapsed;
                _done.Visibility = Visibility.Visible;
            })));
        }

        /// <summary>
        /// Shared by every window of this type; replacing it changes which reporter all later Sends
        /// use.
        /// </summary>
        public static FalsePositiveReporter Reporter = new FalsePositiveReporter();
    }
}
