/* The engine a browser is built on, which decides where its extensions live. */
namespace Services.Browsers
{
    public enum BrowserEngine
    {
        Chromium,
        Gecko
    }
}
