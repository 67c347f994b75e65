/*
 * Attached to a button, this shows a confirmation dialog with WarningText and CheckBoxText when
 * the button is clicked. ContinueCommand runs only if the dialog returns OK, or directly when
 * ShowWarning is false. The click handler is
 * added on attach and removed on detach, so a detached behavior no longer reacts.
 */
using FennoLin.Views;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace FennoLin.Behaviors
{
    public class ButtonClickWarningBehavior : Behavior<Button>
    {
        public ICommand ContinueCommand
        {
            get { return (ICommand) GetValue(ContinueCommandProperty); }
            set { SetValue(ContinueCommandProperty, value); }
        }
        
        /// <summary>
        /// Registered without a default, so it stays null until bound, and the null-conditional
        /// call below then does nothing.
        /// </summary>
        public static readonly DependencyProperty ContinueCommandProperty = DependencyProperty.Register("ContinueCommand", typeof(ICommand), typeof (ButtonClickWarningBehavior));

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Click += AssociatedObject_Click;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Click -= AssociatedObject_Click;
        }

        public string SettingName { get; set; }
        public bool ShowWarning { get; set; }
        public string WarningText { get; set; }
        public string CheckBoxText { get; set; }

        void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("ButtonClickWarningBehavior");
            var name = string.Format("{0}_DisableWarning", SettingName);

            // When ShowWarning is false no dialog is shown, and ContinueCommand is run
            // directly.
            if (ShowWarning)
            {
                var dialogResult = FennolinMessageBox.ShowDialog("Scan Notification", WarningText, "",
                                                                FennoLinMessageBoxType.OKCancel, "Continue", false, false,
                                                                CheckBoxText, o => {var result = o != null && o == true; }, 600, 265, TextAlignment.Center, null, null);
                
                Console.WriteLine("dialogResult: " + dialogResult.ToString());
                // Cancel or any other result leaves the command unrun. The command is executed
                // with a null parameter.
                if(dialogResult == FennoLinMessageBoxResult.OK)
                {
                    Console.WriteLine("dialogResult == FennoLinMessageBoxResult.OK");
                    ContinueCommand?.Execute(null);
                }
            }
            else
            {
                ContinueCommand?.Execute(null);
            }
        }

        
    }
}
