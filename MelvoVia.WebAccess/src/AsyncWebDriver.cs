using MelvoVia.DataModel.ApplicationSettings;
using MelvoVia.DataModel.Browser;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.WebAccess.Processor;
using log4net;
using OpenQA.Selenium;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace MelvoVia.WebAccess
{
    /// <summary>
    /// Owns one browser driver. Requests run one at a time, in the order they were made, on the
    /// driver's own thread, and every callback is posted to the SynchronizationContext given at
    /// construction (called on the driver thread when that context is null).
    /// </summary>
    public class AsyncWebDriver : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int PageLoadWait = 30;

        private readonly SynchronizationContext context;
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private IWebDriver driver;
        private Process browserProcess;
        private volatile bool stopped;
        private volatile bool exited;

        /// <summary>
        /// Called with the Exception when a request fails and no error callback was given.
        /// </summary>
        public SendOrPostCallback ExceptionThrown { get; set; }

        /// <summary>
        /// Called when the browser process exits without Stop or Dispose.
        /// </summary>
        public SendOrPostCallback UnmanagedExit { get; set; }

        public AsyncWebDriver(SynchronizationContext context)
        {
            this.context = context;
            thread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.Name = "AsyncWebDriver";
            thread.Start();
        }

        public void Start(WebBrowserType webBrowser, WindowSettings windowSettings, SendOrPostCallback completeMethod)
        {
            Start(webBrowser, false, false, windowSettings, completeMethod);
        }

        /// <summary>
        /// completeMethod gets the browser's main window handle as a boxed IntPtr, IntPtr.Zero when
        /// no window was found or the start failed. A window setting of all zeros is not applied.
        /// </summary>
        public void Start(WebBrowserType webBrowser, bool headless, bool disableImages, WindowSettings windowSettings, SendOrPostCallback completeMethod)
        {
            Enqueue(d =>
            {
                Process process;
                driver = WebDriverFactory.Create(webBrowser, headless, disableImages, out process);
                if (driver != null && windowSettings != null &&
                    (windowSettings.X != 0 || windowSettings.Y != 0 || windowSettings.Width != 0 || windowSettings.Height != 0))
                {
                    driver.Manage().Window.Position = new Point(windowSettings.X, windowSettings.Y);
                    driver.Manage().Window.Size = new Size(windowSettings.Width, windowSettings.Height);
                }
                if (process != null)
                {
                    browserProcess = process;
                    process.EnableRaisingEvents = true;
                    process.Exited += BrowserProcessExited;
                }
                return process?.MainWindowHandle ?? IntPtr.Zero;
            }, completeMethod, IntPtr.Zero);
        }

        /// <summary>
        /// Quits the browser after the requests already queued and ends the driver thread. With
        /// wait, returns once that is done (at most 30 s).
        /// </summary>
        public void Stop(bool wait)
        {
            lock (queue)
            {
                if (stopped)
                    return;
                stopped = true;
                if (browserProcess != null)
                    browserProcess.Exited -= BrowserProcessExited;
                queue.Add(() =>
                {
                    try
                    {
                        driver?.Quit();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Driver quit failed", ex);
                    }
                    driver = null;
                });
                queue.CompleteAdding();
            }
            if (wait && Thread.CurrentThread != thread)
            {
                thread.Join(TimeSpan.FromSeconds(30));
            }
        }

        public void Dispose()
        {
            Stop(true);
        }

        public bool IsTerminated()
        {
            return stopped || exited;
        }

        /// <summary>
        /// Runs action with the driver, which is null before Start or after a failed one.
        /// completeMethod is called afterwards, also when the action threw.
        /// </summary>
        public void PerformAction(Action<IWebDriver> action, SendOrPostCallback completeMethod)
        {
            Enqueue(d =>
            {
                action(d);
                return null;
            }, completeMethod);
        }

        /// <summary>
        /// completeMethod gets the loaded URL; on failure errorMethod (ExceptionThrown when it is null)
        /// gets the exception instead.
        /// </summary>
        public void Navigate(string url, SendOrPostCallback completeMethod, SendOrPostCallback errorMethod)
        {
            EnqueueNavigation(d =>
            {
                d.SwitchToTopFrame();
                d.Navigate().GoToUrl(url);
                d.WaitForPageLoad(PageLoadWait);
                return d.Url;
            }, completeMethod, errorMethod);
        }

        /// <summary>
        /// Opens the project's start page as the crawler does. completeMethod gets the URL; on
        /// failure errorMethod (ExceptionThrown when it is null) gets the exception instead.
        /// </summary>
        public void InitStartPage(string url, DomainCookiesHandling domainCookiesHandling, List<DomainCookie> cookies, double delay, SendOrPostCallback completeMethod, SendOrPostCallback errorMethod)
        {
            EnqueueNavigation(d =>
            {
                d.SwitchToTopFrame();
                d.Navigate(url, domainCookiesHandling, cookies);
                Thread.Sleep(TimeSpan.FromSeconds(delay + .1));
                return d.Url;
            }, completeMethod, errorMethod);
        }

        public void GetPageInfo(SendOrPostCallback completeMethod)
        {
            Enqueue(d => d == null ? new PageInfo() : new PageInfo
            {
                Url = d.Url,
                Title = d.Title,
                Position = d.Manage().Window.Position,
                Size = d.Manage().Window.Size,
                DomainCookies = d.GetDomainCookies()
            }, completeMethod);
        }

        /// <summary>
        /// completeMethod gets the page's TreeNode with its frames, or null when it cannot be read.
        /// </summary>
        public void GetDocumentTree(SendOrPostCallback completeMethod)
        {
            Enqueue(d => TreeLoader.GetDocumentTree(d, true), completeMethod);
        }

        /// <summary>
        /// completeMethod gets a List&lt;string&gt; with one entry per path, in order: the element's
        /// HTML, or null when the path is empty or not found.
        /// </summary>
        public void GetOuterHtml(List<List<PathElement>> paths, SendOrPostCallback completeMethod)
        {
            Enqueue(d =>
            {
                var engine = new ScriptEngine(d);
                var result = paths.Select(path =>
                {
                    try
                    {
                        return engine.GetOuterHtml(path);
                    }
                    catch (Exception ex)
                    {
                        log.Error("GetOuterHtml failed", ex);
                        return null;
                    }
                }).ToList();
                d.SwitchToTopFrame();
                return result;
            }, completeMethod);
        }

        /// <summary>
        /// completeMethod gets the screenshot as PNG bytes.
        /// </summary>
        public void GetPageImage(SendOrPostCallback completeMethod)
        {
            Enqueue(d => d.GetScreenshotAsByteArray(), completeMethod);
        }

        /// <summary>
        /// Sends each value to the element at its path. A failed input is logged and the rest are
        /// still sent.
        /// </summary>
        public void SendUserInput(List<KeyValuePair<List<PathElement>, string>> inputs, SendOrPostCallback completeMethod)
        {
            Enqueue(d =>
            {
                foreach (var input in inputs)
                {
                    try
                    {
                        CrawlerAction.PerformWebDriverSendUserInput(d, input.Key, input.Value);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Send User Input Error", ex);
                    }
                }
                return null;
            }, completeMethod);
        }

        /// <summary>
        /// Makes every window and frame report clicks to http://localhost:port/.
        /// </summary>
        public void AddListeners(int port, SendOrPostCallback completeMethod)
        {
            VisitWindows((w, path) => { new ScriptEngine(w).AddListeners(port, path); return true; }, completeMethod);
        }

        public void RemoveListeners(SendOrPostCallback completeMethod)
        {
            VisitWindows((w, path) => { new ScriptEngine(w).RemoveListeners(); return true; }, completeMethod);
        }

        public void HideSelection(SendOrPostCallback completeMethod)
        {
            VisitWindows((w, path) => { new ScriptEngine(w).HideSelection(); return true; }, completeMethod);
        }

        private void VisitWindows(ProcessFrameWindowHandler processWindow, SendOrPostCallback completeMethod)
        {
            Enqueue(d =>
            {
                new WindowVisitor(d) { ProcessWindow = processWindow }.Visit();
                return null;
            }, completeMethod);
        }

        /// <summary>
        /// Queues work for the driver thread; its result goes to completeMethod. When it throws,
        /// ExceptionThrown gets the exception and completeMethod still gets failState.
        /// </summary>
        private void Enqueue(Func<IWebDriver, object> work, SendOrPostCallback completeMethod, object failState = null)
        {
            EnqueueRequest(work, completeMethod, ex =>
            {
                Post(ExceptionThrown, ex);
                Post(completeMethod, failState);
            });
        }

        /// <summary>
        /// Queues work whose failure goes to errorMethod alone, or to ExceptionThrown without one.
        /// </summary>
        private void EnqueueNavigation(Func<IWebDriver, object> work, SendOrPostCallback completeMethod, SendOrPostCallback errorMethod)
        {
            EnqueueRequest(work, completeMethod, ex => Post(errorMethod ?? ExceptionThrown, ex));
        }

        /// <summary>
        /// Requests made after Stop are dropped.
        /// </summary>
        private void EnqueueRequest(Func<IWebDriver, object> work, SendOrPostCallback completeMethod, Action<Exception> fail)
        {
            Action request = () =>
            {
                object result;
                try
                {
                    result = work(driver);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    fail(ex);
                    return;
                }
                Post(completeMethod, result);
            };
            lock (queue)
            {
                if (stopped)
                {
                    log.Error("Request after the driver was stopped is dropped");
                    return;
                }
                queue.Add(request);
            }
        }

        private void Post(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                return;
            SendOrPostCallback guarded = s =>
            {
                try
                {
                    callback(s);
                }
                catch (Exception ex)
                {
                    log.Error("Callback failed", ex);
                }
            };
            if (context != null)
                context.Post(guarded, state);
            else
                guarded(state);
        }

        private void BrowserProcessExited(object sender, EventArgs e)
        {
            if (stopped)
                return;
            exited = true;
            Post(UnmanagedExit, null);
        }
    }
}
