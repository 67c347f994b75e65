/*
 * A localized string as it was shown on screen: its table key and the text the user saw.
 */
namespace Services.Localization
{
    public class ShownString
    {
        public string Key { get; }
        public string Text { get; }

        public ShownString(string key, string text)
        {
            Key = key;
            Text = text;
        }
    }
}
