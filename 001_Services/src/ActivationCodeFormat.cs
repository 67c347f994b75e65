/* The shape of an activation code: 20 digits, which people may type or paste in groups split by
   spaces or dashes. */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services
{
    public static class ActivationCodeFormat
    {
        public const int Length = 20;

        private static readonly Regex InText = new Regex(@"(?<![\d])\d(?:[ -]?\d){" + (Length - 1) + @"}(?![\d])");

        /// <summary>The code without its separators; null stays null.</summary>
        public static string Normalize(string text)
        {
            if (text == null)
                return null;
            return new string(text.Where(c => !Char.IsWhiteSpace(c) && c != '-').ToArray());
        }

        public static bool IsValid(string text)
        {
            var code = Normalize(text);
            return code != null && code.Length == Length && code.All(c => c >= '0' && c <= '9');
        }

        /// <summary>True for text that can never become a code: other characters, or too many digits.</summary>
        public static bool LooksWrong(string text)
        {
            var code = Normalize(text);
            if (String.IsNullOrEmpty(code))
                return false;
            return code.Length > Length || code.Any(c => c < '0' || c > '9');
        }

        /// <summary>The first code found in clipboard text (for example inside a purchase e-mail), or null.</summary>
        public static string FromClipboard(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
                return null;
            var match = InText.Match(text);
            return match.Success ? Normalize(match.Value) : null;
        }
    }
}
