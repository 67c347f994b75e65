/*
 * Loads the theme dictionary lazily on the first Use call and caches it for later calls. A missing
 * key, a null button or a failed load leaves the style unchanged, and after a failed load the next
 * call tries again.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Controls
{
    // Use() hands a button the Theme.xaml style named by an x:Key
    // ("BtnPrimary", "BtnSecondary") from code.
    public static class ThemeButtons
    {
        private static ResourceDictionary _theme;

        public static void Use(Button b, string styleKey)
        {
            try
            {
                if (_theme == null)
                    _theme = new ResourceDictionary { Source = new System.Uri("/DraleRel;component/Views/NewUi/Theme.xaml", System.UriKind.Relative) };
                if (_theme[styleKey] is Style s && b != null) b.Style = s;
            }
            catch (Exception) { /* style is cosmetic; never block on it */ }
        }
    }
}
