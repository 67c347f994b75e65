/*
 * The picker for new Ignore List entries, built in code. Ask shows it modally for one kind of
 * entry: a list of suggestions to tick (installed programs, cookie sites), a box taking one entry
 * per line, and for files and folders a Browse button that fills the box. It returns the ticked
 * and typed entries, trimmed and each once, or null when the window is closed without Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Services.Localization;
using FennoLin.Views.NewUi.Controls;

namespace FennoLin.Views.NewUi
{
    public class IgnoreAddWindow : Window
    {
        public enum Kind
        {
            Program,
            Website,
            File,
            Folder,
            RegistryKey,
        }

        /// <summary>The entries chosen, or null when cancelled. The preselected suggestion starts ticked.</summary>
        public static List<string> Ask(Kind kind, List<string> suggestions = null, string preselected = null)
        {
            var w = new IgnoreAddWindow(kind, suggestions, preselected);
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner != w && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            return w.ShowDialog() == true ? w._result : null;
        }

        /// <summary>The ticked suggestions first, then the typed lines; blank ones dropped, each entry once.</summary>
        public static List<string> Collect(IEnumerable<string> ticked, string typed)
        {
            var lines = (typed ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return (ticked ?? Enumerable.Empty<string>()).Concat(lines)
                .Select(s => (s ?? "").Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static SolidColorBrush B(string hex) { return Palette.Brush(hex); }

        private List<string> _result;

        private IgnoreAddWindow(Kind kind, List<string> suggestions, string preselected)
        {
            Title = "DraleRel";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily("Segoe UI");
            Background = Palette.Brush("#FFFFFF");

            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            root.Children.Add(new TextBlock
            {
                Text = Loc.F("Options.Ignore.Add.Title", Loc.T("Options.Ignore.Type." + (kind == Kind.Website ? "Cookie" : kind.ToString()))),
                FontSize = 17, FontWeight = FontWeights.Bold, Foreground = B("#1A1D23"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            });

            var boxes = new List<CheckBox>();
            var names = (suggestions ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (names.Count > 0)
            {
                root.Children.Add(new TextBlock { Text = Loc.T("Options.Ignore.Add.Pick"), Foreground = B("#374151"), Margin = new Thickness(0, 0, 0, 6) });
                var list = new StackPanel();
                foreach (var name in names)
                {
                    var box = new CheckBox
                    {
                        Content = name, Margin = new Thickness(0, 2, 0, 2), Foreground = B("#1A1D23"),
                        IsChecked = string.Equals(name, preselected, StringComparison.OrdinalIgnoreCase),
                    };
                    boxes.Add(box);
                    list.Children.Add(box);
                }
                root.Children.Add(new ScrollViewer
                {
                    Content = list, MaxHeight = 240, Margin = new Thickness(0, 0, 0, 12),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                });
            }

            root.Children.Add(new TextBlock { Text = Loc.T("Options.Ignore.Add.Hint"), Foreground = B("#374151"), Margin = new Thickness(0, 0, 0, 6) });
            var typed = new TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 70, MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6, 4, 6, 4),
                FlowDirection = FlowDirection.LeftToRight,
            };
            root.Children.Add(typed);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            if (kind == Kind.File || kind == Kind.Folder)
            {
                var browse = new Button { Content = Loc.T("Options.Ignore.Add.Browse"), Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0), MinWidth = 90 };
                ThemeButtons.Use(browse, "BtnSecondary");
                browse.Click += (_, __) => AddBrowsed(kind, typed);
                btns.Children.Add(browse);
            }
            var cancel = new Button { Content = Loc.T("Options.Ignore.Add.Cancel"), Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0), MinWidth = 90, IsCancel = true };
            var ok = new Button { Content = Loc.T("Options.Ignore.Add.Ok"), Padding = new Thickness(16, 7, 16, 7), MinWidth = 90, IsDefault = true };
            ThemeButtons.Use(cancel, "BtnSecondary");
            ThemeButtons.Use(ok, "BtnPrimary");
            ok.Click += (_, __) =>
            {
                var chosen = Collect(boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content), typed.Text);
                if (chosen.Count == 0) return;
                _result = chosen;
                DialogResult = true;
            };
            btns.Children.Add(cancel);
            btns.Children.Add(ok);
            root.Children.Add(btns);

            Content = root;
            Loaded += (_, __) => typed.Focus();
        }

        /// <summary>Appends the files or the folder the user picks, one per line.</summary>
        private void AddBrowsed(Kind kind, TextBox typed)
        {
            var picked = new List<string>();
            if (kind == Kind.File)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, CheckFileExists = true };
                if (dlg.ShowDialog(this) == true) picked.AddRange(dlg.FileNames);
            }
            else
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) picked.Add(dlg.SelectedPath);
                }
            }
            if (picked.Count == 0) return;
            var text = typed.Text.TrimEnd('\r', '\n');
            typed.Text = (text.Length > 0 ? text + Environment.NewLine : "") + string.Join(Environment.NewLine, picked);
        }
    }
}
