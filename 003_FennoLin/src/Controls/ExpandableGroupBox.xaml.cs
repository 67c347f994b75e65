/*
 * GroupBox for a settings group that carries four extra dependency properties: whether it is
 * expanded, whether expanding is allowed, whether it is checked, and the setting's name. The class
 * holds no logic of its own, so any behavior comes from a style or template that binds to these
 * properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Controls
{
    public class ExpandableGroupBox : GroupBox
    {
        #region Dependency properties

        /// <summary>
        /// Defaults to false, so a group starts collapsed.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ExpandableGroupBox),
                                                                       new PropertyMetadata(false));

        public bool IsExpanded
        {
            get { return (bool) GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so expanding is permitted unless a consumer turns it off.
        /// </summary>
        public static readonly DependencyProperty AllowExpandProperty = DependencyProperty.Register("AllowExpand", typeof(bool), typeof(ExpandableGroupBox),
                                                                     new PropertyMetadata(true));

        public bool AllowExpand
        {
            get { return (bool)GetValue(AllowExpandProperty); }
            set { SetValue(AllowExpandProperty, value); }
        }

        /// <summary>
        /// Defaults to false, and nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(ExpandableGroupBox),
                                                                        new PropertyMetadata(false));

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// Defaults to null when no name is given.
        /// </summary>
        public static readonly DependencyProperty SettingNameProperty = DependencyProperty.Register("SettingName", typeof(string), typeof(ExpandableGroupBox),
                                                                  new PropertyMetadata(null));

        public string SettingName
        {
            get { return (string)GetValue(SettingNameProperty); }
            set { SetValue(SettingNameProperty, value); }
        }
        
        #endregion
    }
}
