/*
 * Loads a fixed URL as a template step, either in the current tab or, with OpenNewTab, in a new
 * tab opened through the injected-link helper, and then waits the template's delay plus 0.2 s.
 */
using log4net;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using OpenQA.Selenium;
using System;
using System.Reflection;
using System.Threading;


namespace MelvoVia.WebAccess.Processor
{
    public class NavigationAction : CrawlerAction
    {
        private string url;
        public NavigationAction(TemplateAction ta, string url)
            : base(ta)
        {
            this.url = url;
        }

        protected override void PerformAction(IWebDriver driver)
        {
            log.Debug(templateAction.BrowserCommand.ToString() + " Url: " + url);
            // Building the Uri throws on a malformed url before anything loads, and Perform then
            // reports Exception.
            Uri uri = new Uri(url);
            // For any other browser command only the delay is applied.
            if (templateAction.BrowserCommand == BrowserCommand.Navigate)
            {
                if (templateAction.OpenNewTab)
                    OpenWindow(driver, url);
                else
                    driver.Navigate().GoToUrl(url);
            }
            Thread.Sleep(TimeSpan.FromSeconds(templateAction.Delay + 0.2));
        }
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  
    }
}
