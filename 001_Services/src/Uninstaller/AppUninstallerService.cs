/*
 * The uninstaller as the desktop program uses it: the installed-program work of UninstallerService
 * plus each program's icon, read from its executable for the lists.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Services.Interfaces.Uninstaller;
using Services.Reporsitories.Interfaces;

namespace Services.Uninstaller
{
    public class AppUninstallerService : UninstallerService, IUninstallerService
    {
        public AppUninstallerService(ICleanHistroyRepository cleanHistroyRepository) : base(cleanHistroyRepository)
        {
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
