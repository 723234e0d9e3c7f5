namespace MelvoVia.DataModel.Wrapper
{
    /// <summary>
    /// Step types of a scraping action sequence.
    /// </summary>
    public enum ActionType
    {
        Init,

        Open,

        Iterate,

        Return
    }
}
