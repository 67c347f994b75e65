/*
 * One language the app can show: its code, its name in its own language, the font string its
 * text is shown with (null for the default Segoe UI) and its writing direction.
 */
using System.Globalization;

namespace Services.Localization
{
    public class LanguageInfo
    {
        public string Code { get; }
        public string Endonym { get; }
        public string Fonts { get; }

        public LanguageInfo(string code, string endonym, string fonts = null)
        {
            Code = code;
            Endonym = endonym;
            Fonts = fonts;
        }

        /// <summary>The culture that formats numbers and dates for this language.</summary>
        public CultureInfo Culture
        {
            get
            {
                try { return CultureInfo.CreateSpecificCulture(Code); }
                catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
            }
        }

        public bool IsRtl => Culture.TextInfo.IsRightToLeft;
    }
}
