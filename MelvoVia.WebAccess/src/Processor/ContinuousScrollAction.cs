/*
 * Scrolls a page repeatedly by running a template's script until one of three things happens: the
 * page stops growing, an optional callback says stop, or the maximum number of runs is reached.
 * The static helper creates a template action preset for this, uses DefaultScript, and attaches it
 * to a parent template.
 */
using MelvoVia.DataModel.Wrapper;
using log4net;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.Extensions;
using System;
using System.Threading;

namespace MelvoVia.WebAccess.Processor
{
  public class ContinuousScrollAction : CrawlerAction
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    double delay = 0;
    Func<int, bool> callback;
    int maxActions = 1;

    string script;

    public ContinuousScrollAction (TemplateAction ta, double delay, int maxActions, Func<int, bool> callback) : base(ta){
      this.delay = delay;
      this.maxActions = maxActions;
      this.callback = callback;
      script = ta.Script;
    }

    public ContinuousScrollAction (TemplateAction ta, double delay) : this (ta, delay, ta.MaxActions, null)
    {
    }

    protected override void PerformAction (IWebDriver driver)
    {
      // Height is read before each script run, so the comparison sees growth caused by the
      // previous run after its pause. For example, heights 1000, 2000, 2000 stop in the third
      // pass, after three script runs. At least one run happens even when maxActions is below 1.
      long? lastHeight = 0;
      var loops = 0;

      do
      {
        var jsExecutor = driver as IJavaScriptExecutor;

        var newHeight =( long?)jsExecutor.ExecuteScript ("return document.body.scrollHeight;");
        jsExecutor.ExecuteScript (script);
        loops++;

        // The callback gets the 1-based run count; returning false stops at once.
        if (callback!=null && !callback.Invoke (loops))
        {
          break;
        }

        if (newHeight <= lastHeight)
            break;

        lastHeight = newHeight;
        // Delay is in seconds, with 0.2 s added.
        Thread.Sleep (TimeSpan.FromSeconds (delay+.2));
      }
      while (loops < maxActions);
      Result = ActionResult.Ok;
    }

    public static string DefaultScript
    {
      get;
      set;
    } = @"var scrollHeight = document.body.scrollHeight; window.scrollTo(0, scrollHeight); 

/* 
var element = document.getElementById(""container_footer""); element.scrollIntoView(); 
--replace the container_footer with a page specific footer element id
*/
";

    public static TemplateAction CreateTemplateAction (Template parentTemplate)
    {
      var ta = new TemplateAction ()
      {
        ActionType = ActionType.BrowserCommand,
        ChildTemplate = null,
        BrowserCommand = BrowserCommand.ScrollToEnd,
        Element = null,
        Template = parentTemplate,
        MaxActions = 10,
        Script = DefaultScript,
        ResponseType = ResponseType.Internal
      };
      parentTemplate.TemplateActions.Add (ta);
      return ta;
    }
  }
}
