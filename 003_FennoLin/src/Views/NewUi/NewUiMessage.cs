/* A plain message for the user: a title, the message and the advice below it, right to left where the language asks. */
using System.Windows;
using Services.Localization;

namespace FennoLin.Views.NewUi
{
    public static class NewUiMessage
    {
        public static void Show(string title, string message, string advice)
        {
            string text = string.IsNullOrEmpty(advice) ? message : message + "\n\n" + advice;
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, Rtl.MessageBoxOptions);
        }
    }
}
