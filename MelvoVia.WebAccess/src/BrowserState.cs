using MelvoVia.DataModel.Wrapper;
using log4net;
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelvoVia.WebAccess
{
    /// <summary>
    /// The address, current window and open windows of the browser, taken before an action so
    /// that the browser can be put back afterwards.
    /// </summary>
    public class BrowserState
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int PageLoadWait = 30;

        public string Url { get; private set; }
        public string WindowHandle { get; private set; }
        public List<string> WindowHandles { get; private set; }

        public static BrowserState Capture(IWebDriver driver)
        {
            return new BrowserState
            {
                Url = driver.Url,
                WindowHandle = driver.CurrentWindowHandle,
                WindowHandles = driver.WindowHandles.ToList()
            };
        }

        public static void Capture(AsyncWebDriver driver, Action<BrowserState> completeMethod)
        {
            BrowserState state = null;
            driver.PerformAction(d => state = Capture(d), s => completeMethod?.Invoke(state));
        }

        /// <summary>
        /// Closes the windows opened since the capture and returns to the captured one. The captured
        /// address is loaded again (then delay seconds waited) when it differs, except for response
        /// types that keep the page: NoResponse, Internal and PartialUpdate.
        /// </summary>
        public void Restore(IWebDriver driver, ResponseType responseType, double delay)
        {
            foreach (var handle in driver.WindowHandles.Except(WindowHandles).ToList())
            {
                driver.SwitchTo().Window(handle);
                driver.Close();
            }
            try
            {
                driver.SwitchTo().Window(WindowHandle);
            }
            catch (NoSuchWindowException ex)
            {
                log.Error("Captured window is closed", ex);
            }
            driver.SwitchToTopFrame();

            bool keepsPage = responseType == ResponseType.NoResponse || responseType == ResponseType.Internal || responseType == ResponseType.PartialUpdate;
            if (!keepsPage && driver.Url != Url)
            {
                driver.Navigate().GoToUrl(Url);
                driver.WaitForPageLoad(PageLoadWait);
                Thread.Sleep(TimeSpan.FromSeconds(delay + .1));
            }
        }

        public void Restore(AsyncWebDriver driver, ResponseType responseType, double delay, Action completeMethod)
        {
            driver.PerformAction(d => Restore(d, responseType, delay), s => completeMethod?.Invoke());
        }
    }
}
