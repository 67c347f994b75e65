/*
 * Chooses a WPF data template for an update-state item by building the resource key
 * "AppUpdate_{Status}_Template" from its Status and looking that key up from the container. Each
 * status value therefore needs its own matching template resource.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.AppUpdate;

namespace FennoLin.Views.AppUpdate
{
    public class AppUpdateCheckForUpdatesContentSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            AppUpdateStateInfo stateInfo = (AppUpdateStateInfo)item;

            // In the designer, or when the item is null, no template is chosen and null is
            // returned.
            if (DesignerProperties.GetIsInDesignMode(container) == false
                && stateInfo != null)
            {
                // FindResource searches upward from the container to application resources and
                // throws when no resource has the key.
                return (DataTemplate)(container as FrameworkElement).FindResource(string.Format("AppUpdate_{0}_Template",
                    stateInfo.Status));
            }


            return null;
        }

    }
}
