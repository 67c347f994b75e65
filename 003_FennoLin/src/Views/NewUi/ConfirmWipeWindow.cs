/*
 * Builds the drive-wipe confirmation in code: a title, a warning, a grid of drive details and a
 * text box where the drive letter must be typed. Ask shows it modally and returns true only when
 * the dialog ends with DialogResult true. The OK button and the Enter key set that only while
 * Matches accepts the typed text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Services.Localization;
using FennoLin.Views.NewUi.Controls;

namespace FennoLin.Views.NewUi
{
    /// <summary>
    /// Диалог подтверждения стирания диска целиком: буква, имя, объём, первые файлы.
    /// Подтверждение — набор буквы диска: кнопка «Стереть» недоступна, пока буква не введена.
    /// </summary>
    public class ConfirmWipeWindow : Window
    {
        /// <summary>
        /// The drive letter with trailing colons and backslashes cut off; the prompt and every
        /// Matches check use it.
        /// </summary>
        private readonly string _letter;
        /// <summary>
        /// Kept as a field so the text handlers can enable and check it.
        /// </summary>
        private readonly Button _ok;

        /// <summary>true, если введённое совпадает с буквой диска (без двоеточия, без слэша, регистр не важен).</summary>
        public static bool Matches(string typed, string letter)
        {
            // Example: typed " d:\ " becomes "d" and letter "D:" becomes "D", so they match. An
            // empty letter never matches, so OK stays disabled.
            string a = (typed ?? "").Trim().TrimEnd(':', '\\').Trim();
            string b = (letter ?? "").Trim().TrimEnd(':', '\\').Trim();
            return b.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Показать и вернуть true, если пользователь подтвердил (ввёл букву и нажал стирать).</summary>
        public static bool Ask(Window owner, string letter, string name, string size,
                               string fileSystem, IList<string> firstEntries, int totalEntries)
        {
            var w = new ConfirmWipeWindow(letter, name, size, fileSystem, firstEntries, totalEntries);
            // The owner is set only when it is visible; otherwise the dialog keeps its
            // centre-screen start.
            if (owner != null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            // ShowDialog gives false or null on Cancel, Esc or the close box, and each of these
            // makes Ask return false.
            return w.ShowDialog() == true;
        }

        /// <summary>Кисть из палитры по hex-коду.</summary>
        private static SolidColorBrush B(string hex) { return Palette.Brush(hex); }

        private ConfirmWipeWindow(string letter, string name, string size, string fileSystem,
                                  IList<string> firstEntries, int totalEntries)
        {
            _letter = (letter ?? "").TrimEnd(':', '\\');
            Title = "DraleRel";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The layout follows the language's direction, so labels and buttons are mirrored for
            // right-to-left languages.
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = new FontFamily("Segoe UI");
            Background = Palette.Brush("#FFFFFF");

            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20), MaxWidth = 460 };

            // === Заголовок
            var title = new TextBlock
            {
                Text = Loc.F("Secure.DriveShredder.Confirm.Title", letter),
                FontSize = 17, FontWeight = FontWeights.Bold, Foreground = B("#1A1D23"),
                TextWrapping = TextWrapping.Wrap,
            };
            root.Children.Add(title);

            // === Главное предупреждение
            var body = new TextBlock
            {
                Text = Loc.F("Secure.DriveShredder.Confirm.Body", fileSystem),
                FontSize = 13, Foreground = B("#374151"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 14),
            };
            root.Children.Add(body);

            // === Сведения о выбранном диске
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Example: 5 first entries and a total of 12 list the five names plus one line
            // counting the other 7. A total that is not above the count adds no line, and null or
            // no entries show the empty text.
            string filesText = (firstEntries == null || firstEntries.Count == 0)
                ? Loc.T("Secure.DriveShredder.Confirm.Empty")
                : string.Join("\n", firstEntries) +
                  (totalEntries > firstEntries.Count
                      ? "\n" + Loc.F("Secure.DriveShredder.Confirm.More", totalEntries - firstEntries.Count)
                      : "");
            AddRow(grid, 0, Loc.T("Secure.DriveShredder.Confirm.Drive"), letter, true);
            AddRow(grid, 1, Loc.T("Secure.DriveShredder.Confirm.Name"), name, false);
            AddRow(grid, 2, Loc.T("Secure.DriveShredder.Confirm.Size"), size, false);
            AddRow(grid, 3, Loc.T("Secure.DriveShredder.Confirm.Files"), filesText, false);
            root.Children.Add(grid);

            // === Ввод буквы диска для подтверждения
            var typeLabel = new TextBlock
            {
                Text = Loc.F("Secure.DriveShredder.Confirm.Type", _letter),
                FontSize = 13, Foreground = B("#1A1D23"), TextWrapping = TextWrapping.Wrap,
            };
            root.Children.Add(typeLabel);
            // MaxLength 3 leaves room for a letter with a colon and a backslash, such as D:\,
            // which Matches still accepts.
            var box = new TextBox
            {
                FontSize = 14, Padding = new Thickness(8, 5, 8, 5),
                Width = 80, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 18),
                MaxLength = 3,
            };
            // Automation ids give the box and the OK button fixed names for UI Automation clients.
            AutomationPropertiesHelper(box, "ConfirmWipe_Letter");
            root.Children.Add(box);

            // === Кнопки (Да-по-умолчанию нет: Cancel = Отмена, Ok = disabled до ввода)
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsCancel lets Esc close the dialog with a false result.
            var cancel = new Button
            {
                Content = Loc.T("Secure.DriveShredder.Confirm.Cancel"),
                Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0), IsCancel = true,
                MinWidth = 90,
            };
            // OK starts disabled, so nothing can be confirmed until a matching letter is typed.
            _ok = new Button
            {
                Content = Loc.T("Secure.DriveShredder.Confirm.Ok"),
                Padding = new Thickness(16, 7, 16, 7), IsEnabled = false, MinWidth = 110,
                Background = B("#EF4444"), Foreground = Brushes.White, BorderBrush = B("#DC2626"),
            };
            ThemeButtons.Use(_ok, "BtnRed");
            ThemeButtons.Use(cancel, "BtnSecondary");
            AutomationPropertiesHelper(_ok, "ConfirmWipe_Ok");
            // The click checks Matches again instead of relying on IsEnabled; setting DialogResult
            // closes the dialog.
            _ok.Click += (_, __) => { if (Matches(box.Text, _letter)) { DialogResult = true; } };
            box.TextChanged += (_, __) => { _ok.IsEnabled = Matches(box.Text, _letter); };
            box.KeyDown += (_, ke) =>
            {
                // Enter confirms only while OK is enabled, so it follows the same rule as the
                // click.
                if (ke.Key == System.Windows.Input.Key.Return && _ok.IsEnabled) { DialogResult = true; }
            };
            btns.Children.Add(cancel);
            btns.Children.Add(_ok);
            root.Children.Add(btns);

            Content = root;
            // Focus goes to the box once the window has loaded, so the letter can be typed
            // straight away.
            Loaded += (_, __) => { box.Focus(); };
        }

        private static void AutomationPropertiesHelper(DependencyObject o, string id)
        {
            System.Windows.Automation.AutomationProperties.SetAutomationId(o, id);
        }

        /// <summary>
        /// Each call adds one auto-height row, so rows must be added in order from 0 for the
        /// indexes to match the definitions. Labels sit in the auto-width column, values wrap in
        /// the star column, and a null value shows as empty.
        /// </summary>
        private static void AddRow(Grid g, int row, string label, string value, bool bold)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock
            {
                Text = label, FontSize = 12.5, Foreground = B("#6B7280"),
                Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Top,
            };
            var t = new TextBlock
            {
                Text = value ?? "", FontSize = 12.5, Foreground = B("#1A1D23"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            };
            Grid.SetRow(l, row); Grid.SetRow(t, row); Grid.SetColumn(t, 1);
            g.Children.Add(l);
            g.Children.Add(t);
        }
    }
}
