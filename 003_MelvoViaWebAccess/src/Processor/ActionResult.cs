namespace MelvoVia.WebAccess.Processor
{
    /// <summary>
    /// The outcome of performing an action. Ok is the default value, 0.
    /// </summary>
    public enum ActionResult
    {
        Ok,
        PartialUpdateExpectingNewPage,
        ElementNotFound,
        MaxActionsExceeded,
        NoResponse,
        Exception
    }
}
