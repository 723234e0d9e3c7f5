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
        Exception,
        // Names the editor compares against: a change is Ok, no change is NoResponse, and
        // NoCompare is the partial update the editor handles like a change.
        Changed = Ok,
        Same = NoResponse,
        NoCompare = PartialUpdateExpectingNewPage
    }
}
