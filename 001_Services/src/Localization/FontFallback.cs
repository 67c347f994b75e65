/*
 * Builds WPF font family strings for a language: a bundled font followed by the language's
 * Windows fonts, which cover the scripts the bundled font lacks.
 */
namespace Services.Localization
{
    public static class FontFallback
    {
        public const string DefaultFont = "Segoe UI";

        /// <summary>The language's Windows fonts, or Segoe UI when it names none.</summary>
        public static string WindowsPart(LanguageInfo lang) =>
            string.IsNullOrWhiteSpace(lang?.Fonts) ? DefaultFont : lang.Fonts;

        /// <summary>The bundled family first, then the language's Windows fonts.</summary>
        public static string Chain(string family, LanguageInfo lang) => family + ", " + WindowsPart(lang);
    }
}
