/*
 * Runs one template step against a Selenium browser and records how it went. Subclasses supply
 * PerformAction, and Perform wraps it: it sets Result to Ok, runs the step, logs the outcome and
 * turns any thrown exception into ActionResult.Exception. When an alert blocks the step, Perform
 * accepts the alert and retries once. The async overload hands the same work to an AsyncWebDriver
 * and passes Result to a completion callback. Static helpers shared by subclasses open tabs, run
 * scripts, move to newly opened windows, and click or type into elements, falling back from native
 * WebDriver calls to injected JavaScript when a call fails.
 */
using log4net;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using OpenQA.Selenium;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace MelvoVia.WebAccess.Processor
{
    public abstract class CrawlerAction
    {
        /// <summary>
        /// The template step this action carries out; subclasses read its browser command, delay,
        /// script and tab flags.
        /// </summary>
        protected TemplateAction templateAction;
        public int Retries { get; set; }
        public CrawlerAction(TemplateAction ta)
        {
            templateAction = ta;
            Retries = 0;
        }
        /// <summary>
        /// Outcome of the last run. PerformAction may replace the Ok set by Perform with a more
        /// specific value such as ElementNotFound or NoResponse, which stays unless an exception
        /// follows.
        /// </summary>
        public ActionResult Result { get; set; }
        protected abstract void PerformAction(IWebDriver driver);
        public void Perform(IWebDriver driver)
        {
            // Reset before every run so a result from an earlier call never carries into this one.
            Result = ActionResult.Ok;
            try
            {
                PerformAction(driver);
                // Reached only when PerformAction returned normally, so only successful runs log
                // their result and URL.
                log.Debug(String.Format("Action {0}, command {1} completed with result {2}, Page Url {3}", templateAction.ActionType.ToString(), templateAction.BrowserCommand.ToString(), Result.ToString(), driver.Url));
            }
            catch(UnhandledAlertException ex)
            {
                log.Error("Perform Action UnhandledAlertException.", ex);
                try
                {
                    // Accept the alert that blocked the action and run it once more; a failure of
                    // this retry is logged and reported as Exception.
                    driver.SwitchTo().Alert().Accept();
                    PerformAction(driver);
                    log.Info("Handled alert");
                }
                catch
                {
                    log.Info("Unhandled alert");
                    Result = ActionResult.Exception;
                }
            }
            catch (Exception ex)
            {
                log.Error("Perform Action Exception", ex);
                Result = ActionResult.Exception;
            }
        }
        /// <summary>
        /// Queues the work on the async driver, and the callback reads Result after the work has
        /// run, so it sees whatever the synchronous Perform set. With a null asyncDriver nothing is
        /// queued and completeMethod is never called.
        /// </summary>
        public void Perform(AsyncWebDriver asyncDriver, Action<ActionResult> completeMethod)
        {
            if (asyncDriver != null)
            {
                Action<IWebDriver> action = delegate(IWebDriver webDriver)
                {
                    // If the async driver supplies a null driver, nothing runs and Result keeps
                    // its earlier value, which the callback then reports if it is invoked.
                    if (webDriver != null)
                    {
                        Result = ActionResult.Ok;
                        Perform(webDriver);
                    }
                };
                System.Threading.SendOrPostCallback callback = delegate(object s)
                {
                    if (completeMethod != null)
                        completeMethod(Result);
                };
                asyncDriver.PerformAction(action, callback);
            }
        }
        /// <summary>
        /// Sends Ctrl+T to the page body to open a tab, switches to the last listed window handle
        /// and loads url there. The 100 ms pauses give the browser time to create the tab and start
        /// loading. Errors are only logged, so the caller cannot tell whether the switch happened.
        /// </summary>
        public static void OpenAndSwitchToWindow(IWebDriver driver, string url)
        {
            try
            {
                driver.FindElement(By.CssSelector("body")).SendKeys(Keys.Control + "t");
                Thread.Sleep(100);
                List<string> handles = driver.WindowHandles.ToList();
                driver.SwitchTo().Window(handles.LastOrDefault());
                driver.Url = url;
                Thread.Sleep(100);
            }
            catch(Exception ex)
            {
                log.Error("OpenWindow Error", ex);
            }
        }
        //Open New Tab code
        protected static void OpenWindow(IWebDriver driver, string url)
        {
            // Opens url in a new tab by injecting a temporary anchor with target _blank, clicking
            // it and removing it again. The anchor is fixed at the centre of the viewport on the
            // highest z-index so that a real click lands on it.
            string newId = Guid.NewGuid().ToString("N");
            // The URL reaches the page as script argument arguments[0] rather than being pasted
            // into the script text; only the fresh GUID id is formatted in.
            string script = String.Format("var d=document,a=d.createElement('a'); a.id='{1}'; a.style.zIndex=2147483647; a.style.position='fixed'; a.style.left='50%'; a.style.top='50%'; a.target='_blank';a.href=arguments[0];a.innerHTML='Open Page';d.body.appendChild(a);return a", url, newId);
            var anchor = ((IJavaScriptExecutor)driver).ExecuteScript(script, url);
            Thread.Sleep(100);
            // If the script returns no element, nothing is clicked and nothing is logged.
            if (anchor is IWebElement)
            {
                IWebElement element = (IWebElement)anchor;
                try
                {
                    PerformWebDriverClick(driver, element, null);
                }
                catch (Exception ex)
                {
                    log.Error("OpenWindow Error", ex);
                }
                finally
                {
                    // Runs even after a failed click, so the injected link does not stay in the
                    // page and alter later document trees.
                    try
                    {
                        ((IJavaScriptExecutor)driver).ExecuteScript("var a=arguments[0];a.parentNode.removeChild(a);", element);
                    }
                    catch(Exception ex)
                    {
                        log.Error("OpenWindow Error. Remove link script", ex);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the template script with the element as arguments[0], turning a null script into an
        /// empty one. Failures are only logged, so the enclosing action still ends with Ok.
        /// </summary>
        protected static void ExecuteJavascript(IWebDriver driver, string script, IWebElement element)
        {
            try
            {
                ((IJavaScriptExecutor)driver).ExecuteScript(script ?? "", element);
                Thread.Sleep(100);
            }
            catch(Exception ex)
            {
                log.Error("ExecuteJavascript Error", ex);
            }
        }
        /// <summary>
        /// Moves the driver to a window that was not open before the action, trying the newest
        /// handles first because of the reversed order. It stops at the first window whose Url can
        /// be read and is non-empty. If every new window errors, the driver stays on the last one
        /// tried; with no new windows it stays where it was.
        /// </summary>
        protected static void SwitchToNewWindow(IWebDriver driver, ReadOnlyCollection<string> orgWins)
        {
            var newWindows = driver.WindowHandles.Where(w => !orgWins.Contains(w)).Reverse();

            foreach (string win in newWindows)
            {
                bool error = false;
                driver.SwitchTo().Window(win);
                // Waits up to 10 s for a non-empty URL; on timeout Until throws to the caller. A
                // window whose Url throws is left at once and the next new one is tried.
                new WebDriverWait(driver, TimeSpan.FromSeconds(10)).Until(d =>
                     {
                         string url = null;
                         try
                         {
                             url = d.Url;
                         }
                         catch (Exception)
                         {
                             error = true;
                         }
                         return error || !String.IsNullOrEmpty(url);
                     }
                );
                if (!error)
                    break;
            }
        }
        /// <summary>
        /// Clicks in up to three ways. First it hovers and clicks natively. On
        /// InvalidOperationException it re-finds the element by path, scrolls it into view and
        /// clicks again, and if that also fails it dispatches a synthetic MouseEvents click from
        /// JavaScript. Any other exception from the first attempt goes straight to the JavaScript
        /// click. Only a failed JavaScript click is rethrown, after logging.
        /// </summary>
        public static void PerformWebDriverClick(IWebDriver driver, IWebElement element, List<PathElement> elementPath)
        {
            try
            {
                Actions action = new Actions(driver);
                action.MoveToElement(element).Perform();
                element.Click();
            }
            catch (System.InvalidOperationException)
            {
                try
                {
                    // Re-finding by path replaces a reference that may have gone stale after the
                    // first attempt; with a null path the original element is reused.
                    if (elementPath != null)
                        element = TreeLoader.GetElement(driver, elementPath);
                    log.Debug("Direct click failed. Scroll and click again");
                    // Reading this property makes the driver scroll the element into view, and the
                    // value itself is discarded. If the element is not a WebElement, the cast
                    // throws and control drops to the JavaScript fallback.
                    _ = ((WebElement)element).LocationOnScreenOnceScrolledIntoView;
                    Actions action = new Actions(driver);
                    action.MoveToElement(element).Perform();
                    element.Click();
                }
                catch (Exception)
                {
                    try
                    {
                        log.Debug("Scroll and click failed. Emulate click with Javascript");
                        if (elementPath != null)
                            element = TreeLoader.GetElement(driver, elementPath);

                        ((IJavaScriptExecutor)driver).ExecuteScript(
                            "var evt = document.createEvent('MouseEvents');" +
                            "evt.initMouseEvent('click'," +
                            "true, true, window, 0, 0, 0, 0, 0," +
                            "false, false, false, false, 0,null);" +
                            "arguments[0].dispatchEvent(evt);"
                            , element);

                        // Short pause so that handlers started by the synthetic event can run
                        // before the caller inspects the page.
                        Thread.Sleep(100);
                    }
                    catch (Exception exc)
                    {
                        log.Error("Javascript Click Event failed", exc);
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                // Same JavaScript fallback, for first-attempt errors other than
                // InvalidOperationException.
                try
                {
                    log.Debug("Scroll and click failed. Emulate click with Javascript");
                    if (elementPath != null)
                        element = TreeLoader.GetElement(driver, elementPath);

                    ((IJavaScriptExecutor)driver).ExecuteScript(
                        "var evt = document.createEvent('MouseEvents');" +
                        "evt.initMouseEvent('click'," +
                        "true, true, window, 0, 0, 0, 0, 0," +
                        "false, false, false, false, 0,null);" +
                        "arguments[0].dispatchEvent(evt);"
                        , element);

                    Thread.Sleep(100);
                }
                catch (Exception exc)
                {
                    log.Error("Javascript Click Event failed", exc);
                    throw;
                }
            }
        }
        /// <summary>
        /// Empty data clears an input other than a checkbox, select picks by visible text, checkboxes
        /// are clicked only when state differs (empty data means unchecked), other inputs are cleared
        /// and typed, any other element is clicked. A missing element is only logged; other errors
        /// are logged and rethrown.
        /// </summary>
        public static void PerformWebDriverSendUserInput(IWebDriver driver, List<PathElement> elementPath, string data)
        {
            try
            {
                IWebElement element = TreeLoader.GetElement(driver, elementPath);
                if (element == null)
                {
                    log.Error("Send UserInput failed. Web element not found by elementPath.");
                    return;
                }
                // Clearing applies only to non-checkbox inputs; for checkbox types empty data
                // falls through to the checkbox branch, where it means unchecked.
                if(String.IsNullOrEmpty(data) && element.TagName == "input" && !InputTypeGroups.CheckboxTypes.Contains(element.GetAttribute("type")))
                {
                    try
                    {
                        element.Clear();
                    }
                    catch(Exception ex)
                    {
                        try
                        {
                            log.Debug("Clear failed." + ex.Message);
                            if (elementPath != null)
                            {
                                // Re-finds the element and sets its value through script in place
                                // of a failed Clear.
                                log.Debug("Emulating Clear with Javascript");
                                element = TreeLoader.GetElement(driver, elementPath);
                                if (element != null)
                                    ((IJavaScriptExecutor)driver).ExecuteScript("arguments[0].value=null;", element, data);
                                Thread.Sleep(100);
                            }
                        }
                        catch (Exception exc)
                        {
                            log.Error("Javascript Click Event failed", exc);
                            throw;
                        }

                    }
                }
                else
                if (element.TagName.ToLower() == "select")
                {
                    SelectElement selectElement = new SelectElement(element);
                    if (selectElement != null)
                    {
                        // Passing false means the visible text must match exactly; a missing
                        // option throws, and the outer catch logs and rethrows it.
                        selectElement.SelectByText(data, false);
                    }
                }
                else if (element.TagName == "input")
                {
                    var inputType = element.GetAttribute("type");
                    if (InputTypeGroups.CheckboxTypes.Contains(inputType))
                    {
                        // The checked attribute is compared as either "true" or "". For example,
                        // data "True" on an unchecked box compares "" with "true", so the box is
                        // clicked once; any data other than "true" means unchecked.
                        string checkedState = (element.GetAttribute("checked") ?? "").ToLower();
                        string userInput = (data ?? "").ToLower() == "true" ? "true" : "";
                        if (checkedState != userInput)
                            PerformWebDriverClick(driver, element, elementPath);
                    }
                    else
                    {
                        try
                        {
                            // Clearing first makes the typed text replace the old value instead of
                            // being appended to it.
                            element.Clear();
                            element.SendKeys(data);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                log.Debug("SendKeys failed."+ex.Message);
                                if (elementPath != null)
                                {
                                    log.Debug("Emulating SendKeys with Javascript");
                                    element = TreeLoader.GetElement(driver, elementPath);
                                    // Fallback that writes the value directly through script,
                                    // without key events, after Clear or SendKeys failed.
                                    if(element!=null)
                                        ((IJavaScriptExecutor)driver).ExecuteScript("arguments[0].value=arguments[1]; return arguments[0].value;", element, data);
                                }
                            }
                            catch (Exception exc)
                            {
                                log.Error("Javascript Click Event failed", exc);
                                throw;
                            }
                        }
                        // Gives the page a moment to react to the new value.
                        Thread.Sleep(100);
                    }
                }
                else
                    PerformWebDriverClick(driver, element, elementPath);
            }
            catch(Exception ex)
            {
                // Every failure except a missing element reaches the caller after being logged.
                log.Error("Send UserInput failed", ex);
                throw;
            }
        }
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
