/*
 * The uninstaller as the desktop program uses it: the installed-program work of UninstallerService
 * plus, for the lists, each program's last use and its icon, read from its executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Services.Interfaces.Uninstaller;
using Services.Model.Uninstaller;
using Services.Reporsitories.Interfaces;

namespace Services.Uninstaller
{
    public class AppUninstallerService : UninstallerService, IUninstallerService
    {
        public AppUninstallerService(ICleanHistroyRepository cleanHistroyRepository) : base(cleanHistroyRepository)
        {
        }

        /// <summary>The lists of the desktop program show when each program was last used.</summary>
        List<InstalledAppModel> IUninstallerService.GetInstalledApps()
        {
            var apps = GetInstalledApps();
            FillLastUse(apps);
            return apps;
        }

        List<InstalledAppModel> IUninstallerService.GetInstalledMetroApps()
        {
            var apps = GetInstalledMetroApps();
            FillLastUse(apps);
            return apps;
        }

        public ImageSource GetApplicationIcon(string path)
        {
            try
            {
                var file = IconFile(path);
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(file))
                {
                    var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
