/*
 * Code-behind for the settings view that ties the Save button's visibility to the selected tab and
 * filters typed text. On each tab change, it resolves the settings view model from the container
 * through the service locator and writes SaveVisibilityState. Typed input containing any
 * disallowed character is blocked before the TextBox receives it.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.Views
{
    /// <summary>
    ///     Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        #region Static Fields

        /// <summary>
        /// Matches any run of characters other than digits, dot and minus; any match means the text
        /// is rejected.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9.-]+");

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="SettingsView" /> class.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        private void SettingsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so only events
            // raised by the tab control itself are handled here.
            if (!(e.Source is TabControl)) return;

            var selectedTab = (sender as TabControl).SelectedValue as TabItem;
            if (selectedTab == null) return;
            // Every tab named in this method except Settings hides the Save button. A tab with any
            // other name leaves the current state unchanged.
            if (selectedTab.Name == "About" || selectedTab.Name == "Help" || selectedTab.Name== "Update")
            {
                ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>().SaveVisibilityState =
                    Visibility.Collapsed;
            }

            if (selectedTab.Name == "Statistics")
            {
                ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>().SaveVisibilityState =
                    Visibility.Collapsed;
            }
            if (selectedTab.Name == "RegistryBackup")
            {
                ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>().SaveVisibilityState =
                    Visibility.Collapsed;

            }

            if (selectedTab.Name == "Scheduler")
            {
                ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>().SaveVisibilityState =
                    Visibility.Collapsed;

            }

            if (selectedTab.Name == "IgnoredKeys")
            {
                ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>().SaveVisibilityState =
                    Visibility.Collapsed;
            }

            if (selectedTab.Name == "Settings")
            {
                ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>().SaveVisibilityState =
                    Visibility.Visible;
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled stops the text from being inserted. Only the newly typed
            // text is checked, so "5" or "-" passes while "a" is blocked.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(String text)
        {
            return !_regex.IsMatch(text);
        }


        #endregion
    }
}
