/*
 * Runs one browser command from a template action against the current page. It then waits the
 * action's delay plus 0.2 seconds.
 */
using MelvoVia.DataModel.Wrapper;
using log4net;
using OpenQA.Selenium;
using System;
using System.Threading;

namespace MelvoVia.WebAccess.Processor
{
  public class PageAction : CrawlerAction
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public string TargetWindow
    {
      get;
      set;
    }
    public PageAction (TemplateAction ta) : base(ta)
    {

    }

    protected override void PerformAction(IWebDriver driver)
    {
      log.Debug(templateAction.BrowserCommand.ToString());
      switch (templateAction.BrowserCommand)
      {
        case DataModel.Wrapper.BrowserCommand.ExecuteScript:
          ExecuteJavascript (driver, templateAction.Script, driver.FindElement(OpenQA.Selenium.By.XPath("/*")));
          break;
        case DataModel.Wrapper.BrowserCommand.SmoothScroll:
          // MaxActions is used as the number of smooth scroll steps. Commands other than these two
          // only wait.
          new ScriptEngine (driver).SmoothScroll (templateAction.MaxActions);
          break;

      }

      Thread.Sleep (TimeSpan.FromSeconds (templateAction.Delay+.2));
   
    }

  }
}
