/*
 * Response kinds; PageLoad shares NewPage's value, so both are the default zero.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum ResponseType
    {
        NewPage,

        PageLoad = NewPage,

        PartialUpdate,

        NoResponse,

        Internal,

        Sync,

        FULL,

        EXCLUDE_TEMPLATE
    }
}
