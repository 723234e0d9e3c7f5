/*
 * Cookie handling modes; AddCookies equals Keep, and Refresh equals Clear.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum DomainCookiesHandling
    {
        Keep,

        Clear,

        Default,

        AddCookies = Keep,

        Refresh = Clear
    }
}
