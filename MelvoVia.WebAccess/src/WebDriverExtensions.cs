/*
 * Extension methods on a Selenium IWebDriver that run scripts, take screenshots of the page or of
 * one element, reselect a live window, copy cookies in and out of the browser, navigate with
 * optional cookie handling, wait for document.readyState, and post a popup menu command to the
 * page. Navigate depends on AddDomainCookies, which reads the browser's current cookies so it can
 * skip names that are already set. SwitchToTopFrame and WaitForPageLoad both recover from a closed
 * window by switching to the last listed handle. The cookie and window helpers log driver errors
 * through one shared logger instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.UI;
using log4net;
using System.Linq;
using MelvoVia.DataModel.Wrapper;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace MelvoVia.WebAccess
{
    public static class WebDriverExtensions
    {
        /// <summary>
        /// One logger named after the declaring type, shared by every static method here.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public delegate void ProcessWebElementHandler(IWebElement element);

        /// <summary>
        /// Casts the script's return value to T, so the type must match what WebDriver returns.
        /// Whole numbers come back as long, so Execute&lt;long&gt; works for "return 1" but
        /// Execute&lt;int&gt; throws InvalidCastException.
        /// </summary>
        public static T Execute<T>(this IWebDriver driver, string script)
        {
            // Throws InvalidCastException when the driver does not implement IJavaScriptExecutor.
            return (T)((IJavaScriptExecutor)driver).ExecuteScript(script);
        }

        public static void Execute(this IWebDriver driver, string script)
        {
            ((IJavaScriptExecutor)driver).ExecuteScript(script);
        }

        public static byte[] GetScreenshotAsByteArray(this IWebDriver driver)
        {
            // Starts as an empty array, not null, so a driver that cannot take screenshots yields
            // zero bytes.
            byte[] result = new byte[] { };
            ITakesScreenshot screenshotDriver = driver as ITakesScreenshot;
            if (screenshotDriver != null)
            {
                Screenshot screenshot = screenshotDriver.GetScreenshot();
                if (screenshot != null)
                {
                    result = screenshot.AsByteArray;
                }
            }

            return result;
        }

        /// <summary>
        /// Crops a viewport screenshot to the element's rectangle and saves it as a PNG. If that
        /// rectangle is not wholly inside the image, the whole screenshot is saved instead: an
        /// element at y=900 with height 200 in a 1000-pixel-tall image reaches y=1100. Returns
        /// false, writing nothing, when the driver or element is null or the element has zero size.
        /// </summary>
        public static bool SaveElementImage(this IWebDriver driver, IWebElement element, string fileName)
        {
            // Needs the concrete Selenium WebElement. A null element casts to null and is then
            // rejected by the check below.
            WebElement webElement = (WebElement)element;
            if (driver != null && element != null && !element.Size.IsEmpty)
            {
                // Reading this property scrolls the element into view, so the viewport coordinates
                // read next match the page as it appears in the screenshot.
                var location = webElement.LocationOnScreenOnceScrolledIntoView;
                var position = webElement.Coordinates.LocationInViewport;
                // Get the size of the element
                Rectangle rectangle = new Rectangle(position, element.Size);
                // A driver without screenshot support gives an empty array here, and constructing
                // a Bitmap from it throws.
                Bitmap screenshot = new Bitmap(new MemoryStream(driver.GetScreenshotAsByteArray()));

                Rectangle screenshotRect = new Rectangle(0, 0, screenshot.Width, screenshot.Height);
                // Contains is true only when the element rectangle lies entirely inside the
                // screenshot. A partly visible element therefore takes the uncropped branch.
                if (screenshotRect.Contains(rectangle))
                {
                    // Crop the screenshot to the region of the element
                    Bitmap selectionImage = screenshot.Clone(rectangle, screenshot.PixelFormat);

                    // Save the cropped image to a file
                    selectionImage.Save(fileName, ImageFormat.Png);
                    selectionImage.Dispose();
                }
                else
                {
                    screenshot.Save(fileName, ImageFormat.Png);
                }
                screenshot.Dispose();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the image into a new Bitmap and returns the cropArea part of it. Bitmap.Clone
        /// throws OutOfMemoryException when cropArea reaches outside the image.
        /// </summary>
        private static Image cropImage(Image img, Rectangle cropArea)
        {
            Bitmap bmpImage = new Bitmap(img);
            return bmpImage.Clone(cropArea, bmpImage.PixelFormat);
        }

        /// <summary>
        /// Reselects a window rather than a frame. Switching to a window handle also returns the
        /// driver to that window's top-level document. The current window is kept if it still
        /// exists; otherwise the last listed handle is used.
        /// </summary>
        public static void SwitchToTopFrame(this IWebDriver driver)
        {
            string currentWindowHandle = null;

            try
            {
                currentWindowHandle = driver.CurrentWindowHandle;

                // The current handle can be missing from the list after its window closed; the
                // last handle then becomes the target.
                if (!driver.WindowHandles.Contains(currentWindowHandle))
                {
                    if (driver.WindowHandles.Count > 0)
                    {
                        currentWindowHandle = driver.WindowHandles[driver.WindowHandles.Count - 1];
                    }
                }
            }
            catch (Exception ex)
            {
                // CurrentWindowHandle throws once the current window is gone. This takes the same
                // fallback to the last handle.
                log.Debug("SwitchToTopFrame failed: " + ex.Message);

                if (driver.WindowHandles.Count > 0)
                {
                    currentWindowHandle = driver.WindowHandles[driver.WindowHandles.Count - 1];
                }
            }
            finally
            {
                // When no window is left, the handle stays null and the switch fails. That failure
                // is swallowed, so this final step never throws.
                try
                {
                    driver.SwitchTo().Window(currentWindowHandle);
                }
                catch { }
            }
        }

        public static List<DomainCookie> GetDomainCookies(this IWebDriver driver)
        {
            var result = new List<DomainCookie>();
            try
            {
                var domain = driver.Url;
                result = driver.Manage().Cookies.AllCookies.Select(c => new DomainCookie(
                    c.Name,
                    c.Value,
                    c.Domain,
                    c.Path,
                    c.Expiry)).Where(dc => domain.Contains(dc.Domain.Trim('.'))).ToList();
            }
            catch (Exception ex)
            {
                log.Error("Get cookie failed: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Adds each given cookie to the browser unless it is expired or a cookie with the same
        /// name already exists. Distinct drops repeated entries as DomainCookie defines equality. A
        /// null list throws inside the try and is only logged.
        /// </summary>
        public static void AddDomainCookies(this IWebDriver driver, List<DomainCookie> cookies)
        {
            try
            {
                var existingCookies = driver.Manage().Cookies.AllCookies.Select(c => new DomainCookie(
                    c.Name,
                    c.Value,
                    c.Domain,
                    c.Path,
                    c.Expiry)).ToList();

                foreach (var cookie in cookies.Distinct())
                {
                    // Matching is by name only, so an existing cookie with the same name but
                    // another domain or path also blocks the add.
                    if (existingCookies.Exists(cc => cc.Name == cookie.Name))
                    {
                        continue;
                    }

                    // Expiry is compared with local time, so a cookie expiring one minute ago is
                    // skipped.
                    if (cookie.Expiry != null && cookie.Expiry < DateTime.Now)
                    {
                        continue;
                    }

                    // A cookie the browser rejects, for example one for a domain other than the
                    // loaded page, throws here. That ends the loop, so the remaining cookies are
                    // not added.
                    driver.Manage().Cookies.AddCookie(new Cookie(
                        cookie.Name,
                        cookie.Value,
                        cookie.Domain,
                        cookie.Path,
                        cookie.Expiry));
                }
            }
            catch (Exception ex)
            {
                log.Error("Add cookie failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads url only when it differs from the current URL. Refresh then clears every cookie
        /// and loads the page again. AddCookies adds the given cookies and reloads, so the new
        /// request carries them. Any other value leaves the page as loaded. Cookies are changed
        /// after the first load because WebDriver only sets cookies for the document currently
        /// shown.
        /// </summary>
        public static void Navigate(this IWebDriver driver, string url, DomainCookiesHandling domainCookiesHandling, List<DomainCookie> cookies)
        {
            if (url != driver.Url)
            {
                driver.Navigate().GoToUrl(url);
            }

            switch (domainCookiesHandling)
            {
                case DomainCookiesHandling.Refresh:
                    try
                    {
                        driver.Manage().Cookies.DeleteAllCookies();
                    }
                    catch {             
                    }
                    driver.Navigate().GoToUrl(url);
                    break;
                case DomainCookiesHandling.AddCookies:
                    // Only the AddCookies case reads the list; a null list throws here instead of
                    // being logged.
                    if (cookies.Any())
                    {
                        driver.AddDomainCookies(cookies);
                        driver.Navigate().GoToUrl(url);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Polls document.readyState until it is "complete" or "loaded". When the time runs out, a
        /// last seen "interactive" is accepted. With maxWaitTimeInSeconds 30, a page stuck at
        /// "interactive" returns normally after 30 s, while one stuck at "loading" rethrows
        /// WebDriverTimeoutException.
        /// </summary>
        public static void WaitForPageLoad(this IWebDriver driver, int maxWaitTimeInSeconds)
        {
            string state = string.Empty;
            try
            {
                //Checks every 500 ms whether predicate returns true if returns exit otherwise keep trying till it returns ture

                var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(maxWaitTimeInSeconds));

                wait.Until(d =>
                {

                    try
                    {
                        // state keeps its value between polls, so a poll that throws
                        // InvalidOperationException is judged on the previous reading.
                        state = ((IJavaScriptExecutor)driver).ExecuteScript(@"return document.readyState").ToString();
                        
                    }
                    catch (InvalidOperationException)
                    {
                        //Ignore
                    }
                    catch (NoSuchWindowException)
                    {
                        // The window closed during the wait; the next poll reads the state from
                        // the last listed window.
                        driver.SwitchTo().Window(driver.WindowHandles.Last());                        
                    }
                    return (state.Equals("complete", StringComparison.InvariantCultureIgnoreCase) || state.Equals("loaded", StringComparison.InvariantCultureIgnoreCase));
                });
            }
            catch (WebDriverTimeoutException)
            {
                if (!state.Equals("interactive", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw;
                }
            }
            catch (NullReferenceException)
            {
                // A null script result makes ToString throw, and that is tolerated on the same
                // "interactive" terms as a timeout.
                if (!state.Equals("interactive", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw;
                }
            }
            catch (WebDriverException)
            {
                // For other driver errors, if exactly one window is left, it is selected and the
                // state is read once more. The original exception is rethrown unless that reading
                // is "complete" or "loaded".
                if (driver.WindowHandles.Count == 1)
                {
                    driver.SwitchTo().Window(driver.WindowHandles[0]);
                }
                state = ((IJavaScriptExecutor)driver).ExecuteScript(@"return document.readyState").ToString();
                if (!state.Equals("complete", StringComparison.InvariantCultureIgnoreCase) && !state.Equals("loaded", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// After a fixed 2 s pause, posts an initPopupMenu message to the top window. menuJson is
        /// spliced into the script as raw text, so it must be a valid JavaScript expression.
        /// </summary>
        public static void InitPopupMenu(this IWebDriver driver, string  menuJson)
        {
            Thread.Sleep(2000);
            var code = "var message = {command: 'initPopupMenu', parameters: " + menuJson + "}; top.window.postMessage(message, '*');";
            (driver as IJavaScriptExecutor).ExecuteScript(code);
        }
    }
}
