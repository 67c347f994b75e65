/*
 * The languages the app ships a string table for, in the order the language picker lists them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Localization
{
    public static class Languages
    {
        public static readonly LanguageInfo English = new LanguageInfo("en", "English", "Segoe UI");

        public static List<LanguageInfo> PickerList { get; } = new List<LanguageInfo> { English };

        /// <summary>
        /// Finds a language by its code, ignoring case; a regional code ("en-GB") finds its language.
        /// Null when no table is shipped for it.
        /// </summary>
        public static LanguageInfo Find(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            return PickerList.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
                ?? PickerList.FirstOrDefault(l => code.StartsWith(l.Code + "-", StringComparison.OrdinalIgnoreCase));
        }
    }
}
