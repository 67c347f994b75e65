/*
 * Points the font resource keys the popups use at fonts chosen for the given language, and gives
 * windows that language's system font by default.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Services.Localization;

namespace EvlaNex.Utils
{
    public static class PopupFonts
    {
        static readonly Uri Base = new Uri("pack://application:,,,/DraleRelUpdater;component/");
        public static readonly string[] Keys = { "RobotoFont", "InterFont", "PoppinsFont" };
        public static readonly string[] Families = { "./Fonts/#Roboto", "./Fonts/#Inter", "./Fonts/#Poppins" };

        /// <summary>Point the resource font keys at the locale's font</summary>
        public static void Apply(ResourceDictionary resources, LanguageInfo lang)
        {
            if (resources == null || lang == null) return;
            // Keys and Families line up by index. RobotoFont becomes a pack-URI family built by
            // FontFallback.Chain from the bundled font plus the language's fallbacks. The other
            // keys get FontFallback.WindowsPart for the language.
            for (int i = 0; i < Keys.Length; i++)
                resources[Keys[i]] = Keys[i] != "RobotoFont"
                    ? new FontFamily(FontFallback.WindowsPart(lang))
                    : new FontFamily(Base, FontFallback.Chain(Families[i], lang));
            //windows get the system font for the locale by default
            var style = new Style(typeof(Window));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily(FontFallback.WindowsPart(lang))));
            // Keyed by the type, this is an implicit style, so windows without their own
            // FontFamily take the language's system font. An implicit style reaches only its exact
            // type, so each window class of this program gets one based on it.
            resources[typeof(Window)] = style;
            foreach (var type in typeof(PopupFonts).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Window))))
                resources[type] = new Style(type, style);
        }
    }
}
