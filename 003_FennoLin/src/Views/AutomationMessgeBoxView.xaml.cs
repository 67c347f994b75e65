/*
 * Modal yes/no dialog centred over the application's main window: ShowModal builds it, blocks in
 * ShowDialog until one of two buttons sets Result and closes it, then returns that flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for AutomationMessgeBoxView.xaml
    /// </summary>
    public partial class AutomationMessgeBoxView : Window
    {
        public AutomationMessgeBoxView()
        {
            InitializeComponent();
        }
        public static bool ShowModal()
        {
            var messagebox = new AutomationMessgeBoxView();
            messagebox.Owner = App.Current.MainWindow;
            messagebox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Result stays false if the window is closed without either button, since a bool
            // defaults to false.
            messagebox.ShowDialog();
            return messagebox.Result;
        }

        public bool Result { get; set; }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Result = true;
            this.Close();
        }
    }
}
