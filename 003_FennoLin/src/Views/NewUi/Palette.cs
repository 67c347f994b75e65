/*
 * Holds the app-wide dark-mode flag and translates light-theme colors into dark equivalents. Init
 * computes the flag from the saved appearance choice, the Windows app theme and High Contrast,
 * then subscribes once to system preference changes, which queue Refresh on the UI dispatcher;
 * Refresh recomputes the flag and hands it to Set. Code and XAML request a light color through
 * Hex, Color, Brush or the Pal markup extension, all of which read the flag at call time, so
 * brushes created earlier do not update on their own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FennoLin.Views.NewUi
{
    // Light/dark theme state and color mapping.
    //
    // Dark is the single switch; Changed fires when it flips. DarkOf maps each
    // light color to its dark twin, and Hex/Color/Brush resolve a light color
    // against the current mode. Unknown colors pass through unchanged.
    // PalExtension is a {pal:Pal #RRGGBB} markup extension: XAML writes the
    // light color once and gets a frozen Brush or Color for the current mode.
    public static class Palette
    {
        public const string SettingName = "Appearance";

        // The only truths that own the dark-mode switch.
        public static bool Dark { get; private set; }
        /// <summary>
        /// Raised synchronously on whichever thread calls Set, after Dark already holds the new
        /// value; anything that captured old brushes must rebuild them here.
        /// </summary>
        public static event Action Changed;

        public static void Set(bool dark)
        {
            if (dark == Dark) return;
            Dark = dark;
            Changed?.Invoke();
        }

        // The saved appearance choice.
        public enum Appearance { MatchWindows, Light, Dark }

        // High Contrast always wins.
        public static bool DarkFor(Appearance a, bool windowsDark, bool highContrast)
            => !highContrast && (a == Appearance.Dark || (a == Appearance.MatchWindows && windowsDark));

        /// <summary>Reads the saved Appearance setting; falls back to MatchWindows.</summary>
        public static Func<Appearance> Load =
            () => { try { var o = Services.Utils.RegistryUtils.GetFennoLinRegistryKeyValue<object>(SettingName);
                    // A stored value is accepted only if it parses as an integer naming a defined
                    // Appearance: "2" gives Dark, while "7" or non-numeric text falls through to
                    // MatchWindows, as does any exception from the registry read.
                    if (o != null && int.TryParse(o.ToString(), out int v) && Enum.IsDefined(typeof(Appearance), v)) return (Appearance)v; } catch (Exception) { }
                return Appearance.MatchWindows; };
        /// <summary>
        /// Both Load and Save are assignable fields, so Init and Refresh use whichever delegate is
        /// current. Save writes the enum's integer as text, the form Load parses back, and swallows
        /// write errors.
        /// </summary>
        public static Action<Appearance> Save =
            a => { try { Services.Utils.RegistryUtils.SetRegistrySettingValue(SettingName, ((int)a).ToString()); } catch (Exception) { } };

        private static bool _watching;

        /// <summary>
        /// Seed Dark from the saved setting + Windows + High Contrast, then watch
        /// UserPreferenceChanged for the rest of the session. Guarded so calling it
        /// more than once never stacks a second handler.
        /// </summary>
        public static void Init()
        {
            // Assigns Dark directly instead of going through Set, so seeding never raises Changed
            // even when the value differs.
            Dark = DarkFor(Load(), Services.Utils.WindowsTheme.AppsUseDarkTheme(),
                           SystemParameters.HighContrast);
            if (_watching) return;
            _watching = true;
            // SystemEvents may raise this off the UI thread, so the handler only filters
            // categories and queues Refresh on the application's dispatcher; with no Application
            // the change is dropped.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (s, e) =>
            {
                // These categories are the ones that carry dark / high-contrast changes.
                if (e.Category != Microsoft.Win32.UserPreferenceCategory.General &&
                    e.Category != Microsoft.Win32.UserPreferenceCategory.Color &&
                    e.Category != Microsoft.Win32.UserPreferenceCategory.Accessibility) return;
                var app = System.Windows.Application.Current;
                if (app == null) return;
                app.Dispatcher.BeginInvoke((System.Action)Refresh);
            };
        }

        /// <summary>Re-reads the setting and the Windows theme, and raises Changed if dark mode flipped.</summary>
        public static void Refresh()
            => Set(DarkFor(Load(), Services.Utils.WindowsTheme.AppsUseDarkTheme(),
                           SystemParameters.HighContrast));

        // Raw -> normalized ("#FFFFFF" and "White" collapse to one key).
        private static string Norm(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return hex;
            string h = hex.Trim();
            // Only the name White is recognised; other names such as Black are just uppercased and
            // match no key.
            if (string.Equals(h, "White", StringComparison.OrdinalIgnoreCase)) return "#FFFFFF";
            return h.ToUpperInvariant();
        }

        /// <summary>The color to paint: the dark twin in dark mode, the light color otherwise.</summary>
        public static string Hex(string light)
        {
            // In light mode the input is returned untouched, not normalised, so named colors and
            // lowercase hex reach ColorConverter exactly as written.
            if (!Dark || string.IsNullOrEmpty(light)) return light;
            // Lookup trims and ignores case: in dark mode " #ffffff " becomes #1E1F23, while a
            // color missing from DarkOf comes back exactly as passed.
            return DarkOf.TryGetValue(Norm(light), out var d) ? d : light;
        }

        public static System.Windows.Media.Color Color(string light)
            => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Hex(light));

        public static SolidColorBrush Brush(string light)
        {
            // Each call makes a new frozen brush, so two calls for the same color never return the
            // same object.
            var b = new SolidColorBrush(Color(light));
            b.Freeze();
            return b;
        }

        // Light color -> dark twin.
        // Missing entries are left unthemed, in dark mode too.
        public static readonly Dictionary<string, string> DarkOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Surfaces
            ["#FFFFFF"] = "#1E1F23", ["#F8FAFC"] = "#232429", ["#F9FAFB"] = "#25272C",
            ["#F3F4F6"] = "#2C2E34", ["#EEF0F3"] = "#2F3137",
            ["#E8EAED"] = "#3A3D44", ["#E5E7EB"] = "#3A3D44", ["#D1D5DB"] = "#4B4F58", ["#C9CDD4"] = "#4B4F58",
            // Text ramp
            ["#1A1D23"] = "#E8EAED", ["#111827"] = "#F1F3F5", ["#202124"] = "#E8EAED",
            ["#374151"] = "#CBD0D8", ["#3A3F47"] = "#CBD0D8", ["#4B5563"] = "#B9BFC9",
            ["#6B7280"] = "#A2A9B4", ["#9CA3AF"] = "#878E99",
            // Brand tints
            ["#2563EB"] = "#6B9AF0", ["#1D4ED8"] = "#82AAF3", ["#1E40AF"] = "#5A8BE6", ["#3B82F6"] = "#7DA6F2",
            ["#EFF4FF"] = "#2A3142", ["#EFF6FF"] = "#2A3142",
            ["#10B981"] = "#34D399", ["#059669"] = "#34D399", ["#047857"] = "#6EE7B7", ["#ECFDF5"] = "#12302A",
            ["#F59E0B"] = "#F59E0B", ["#D97706"] = "#F5A524", ["#B45309"] = "#FBBF24", ["#92400E"] = "#FCD34D",
            ["#FFFBEB"] = "#352B12", ["#FEF9E7"] = "#352B12", ["#FEF3C7"] = "#45381A",
            ["#FFFDF5"] = "#2C281D", ["#FCD34D"] = "#7A5C16",
            ["#EF4444"] = "#F87171", ["#DC2626"] = "#F87171", ["#B91C1C"] = "#FCA5A5",
            ["#FEF2F2"] = "#3A1F22", ["#FFF5F5"] = "#3A1F22", ["#FFFBFB"] = "#2E2224",
            ["#FEE2E2"] = "#4A2427", ["#FECACA"] = "#6B2E33", ["#FCA5A5"] = "#8A3C42",
            ["#8B5CF6"] = "#A78BFA", ["#F5F3FF"] = "#272042",
        };
    }

    // {pal:Pal #RRGGBB} / {pal:Pal X, Dark=#RRGGBB}: resolves against the palette when the XAML loads.
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
    public class PalExtension : System.Windows.Markup.MarkupExtension
    {
        public PalExtension() { }
        public PalExtension(string hex) { Hex = hex; }
        [System.Windows.Markup.ConstructorArgument("hex")]
        public string Hex { get; set; }
        public string Dark { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider?.GetService(typeof(System.Windows.Markup.IProvideValueTarget))
                         as System.Windows.Markup.IProvideValueTarget;
            // The target type comes from either a dependency property or a plain CLR property;
            // when neither is available t stays null and a Brush is returned.
            var dp = target?.TargetProperty as DependencyProperty;
            var pi = target?.TargetProperty as System.Reflection.PropertyInfo;
            Type t = dp?.PropertyType ?? pi?.PropertyType;
            string src = Palette.Dark && !string.IsNullOrEmpty(Dark) ? Dark : Hex;
            // An explicit Dark value wins in dark mode; otherwise Hex goes through
            // the light->dark map.
            if (Palette.Dark && !string.IsNullOrEmpty(Dark))
            {
                var c = (Color)ColorConverter.ConvertFromString(Dark);
                // A Color-typed target, such as a GradientStop's Color, gets the raw Color; every
                // other target gets a frozen brush.
                if (t == typeof(Color)) return c;
                var b = new SolidColorBrush(c); b.Freeze(); return b;
            }
            // Here src always equals Hex, since the explicit Dark case has already returned;
            // Palette maps it through DarkOf only when dark mode is on.
            if (t == typeof(Color)) return Palette.Color(src);
            return Palette.Brush(src);
        }
    }
}
