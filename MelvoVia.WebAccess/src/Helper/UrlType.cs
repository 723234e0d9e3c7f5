/*
 * Enumerates the kinds of URL the helper distinguishes; Invalid is the default value.
 */
using System.Data.SqlTypes;

namespace MelvoVia.WebAccess.Helper
{
    public enum UrlType
    {
        Invalid,
        Relative,
        Unc,
        File,
        Absolute
    }
}
