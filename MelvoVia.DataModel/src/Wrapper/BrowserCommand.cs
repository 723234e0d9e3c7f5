/*
 * Lists browser commands, several of them under alias names that share one value, such as DoClick,
 * ExecuteLink and Click. A switch cannot list two names of the same value as separate cases.
 */
namespace MelvoVia.DataModel.Wrapper
{
    public enum BrowserCommand
    {
        Click,

        DoClick = Click,

        ExecuteLink = Click,

        Hover,

        MouseOver = Hover,

        SendKeys,

        Submit,

        Javascript,

        ClientScript = Javascript,

        ExecuteScript = Javascript,

        ContinuousScroll,

        ScrollToEnd = ContinuousScroll,

        ScrollToBottom = ContinuousScroll,

        SmoothScroll,

        ScrollToPageBottom = SmoothScroll,

        WaitForPageReadyState,

        WaitForAjaxComplete,

        Navigate,

        JumpTo = Navigate,

        OpenPageUrl = Navigate,

        NavigateBack
    }
}
