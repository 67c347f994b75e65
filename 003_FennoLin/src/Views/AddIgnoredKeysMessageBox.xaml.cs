/*
 * Borderless modal window that asks for registry keys to ignore, typed on one semicolon-separated
 * line, and returns them as a list. The static ChooseIgnoredKeys methods seed an empty result,
 * show the window modally over the main window, and return whatever OK_Click left there. Cancel,
 * the X button, or OK on an empty box return an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace FennoLin.Views
{
    public partial class AddIgnoredKeysMessageBox : Window
    {
        private string _titleText = null;
        private string _messageText = null;

        /// <summary>
        /// Null until a ChooseIgnoredKeys method sets it to an empty list, then read back after the
        /// dialog closes.
        /// </summary>
        private List<string> result = null;

        public AddIgnoredKeysMessageBox()
        {
            InitializeComponent();
        }

        public string TitleValue
        {
            get
            {
                return this._titleText;
            }

            set
            {
                this._titleText = value;
            }
        }

        public string MessageValue
        {
            get
            {
                return this._messageText;
            }

            set
            {
                this._messageText = value;
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so dragging anywhere on the grid moves it.
            this.DragMove();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(this.keys.Text))
            {
                // For " a; ;b; A " the split gives each entry, which is trimmed and dropped if blank,
                // then Distinct ignoring case keeps a and b.
                result = keys.Text.Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).Where(k => k.Length > 0).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            }

            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public static List<string> ChooseIgnoredKeys()
        {
            Window owner = null;

            if (Application.Current != null)
            {
                owner = Application.Current.MainWindow;
            }

            AddIgnoredKeysMessageBox msgbox = new AddIgnoredKeysMessageBox()
            {
                Owner = owner,
                result = new List<string>()
            };

            msgbox.ShowDialog();

            return msgbox.result;
        }

        public static List<string> ChooseIgnoredKeys(string title, string message)
        {
            Window owner = null;

            if (Application.Current != null)
                owner = Application.Current.MainWindow;

            AddIgnoredKeysMessageBox msgbox = new AddIgnoredKeysMessageBox()
            {
                Owner = owner,
                TitleValue = title,
                MessageValue = message
            };

            // The texts are copied into the named elements by hand because the properties are
            // plain fields with no binding; the parameterless overload leaves both blank.
            msgbox.TitleText.Text = msgbox.TitleValue;
            msgbox.MessageText.Text = msgbox.MessageValue;

            msgbox.result = new List<string>();
            msgbox.ShowDialog();

            return msgbox.result;
        }
    }
}
