namespace MelvoVia.DataModel.Wrapper
{
    /// <summary>
    /// Browser commands a template action can run on a page.
    /// </summary>
    public enum BrowserCommand
    {
        Click,

        Hover,

        SendKeys,

        Submit,

        Javascript,

        ContinuousScroll,

        SmoothScroll,

        Navigate
    }
}
