/*
 * Lists the browser choices stored in AppSettings, where Chrome is the default.
 */
namespace MelvoVia.DataModel.Browser
{
    public enum WebBrowserType
    {
        Chrome,

        Firefox,

        Unknown,

        DefaultBrowser
    }
}
