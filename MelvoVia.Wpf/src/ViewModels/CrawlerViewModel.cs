/*
 * Runs a crawl of the current project on a browser driven through an AsyncWebDriver and streams
 * the crawl's log lines into the bound Messages text. Start hands the driver a crawl action and a
 * completion callback. The action captures the browser state, calls the BeforeProcessing hook,
 * creates a fresh data collector for the project's collector type and runs Crawler.ProcessProject,
 * then restores the browser whether or not the crawl threw. The completion callback clears
 * IsWorking and raises CrawlingComplete. StopCrawler, which detach and dispose also call, only
 * sets the monitor's cancel flag and does not wait for the crawl to end.
 */
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.WebAccess;
using MelvoVia.WebAccess.Processor;
using MelvoVia.Wpf.Models;
using log4net;
using OpenQA.Selenium;
using System;
using System.Reflection;
using System.Threading;


namespace MelvoVia.Wpf.ViewModels
{
    public class CrawlerViewModel : BaseViewModel
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected AsyncWebDriver asyncDriver;
        protected ProjectContext projectContext;
        /// <summary>
        /// Start replaces this with a collector created from the project's DataCollectorType, so
        /// the memory collector is only what DataCollector returns before any crawl has run.
        /// </summary>
        protected DataCollector dataCollector = new MemoryDataCollector();

        private bool isWorking;
        private bool isCancelled;
        private string messages;

        /// <summary>
        /// Shared with the running crawl: log messages come out through MessageLogged, and the
        /// cancel request goes in through CrawlingCancelled.
        /// </summary>
        protected CrawlerMonitor crawlerMonitor = new CrawlerMonitor();
        /// <summary>
        /// Called from the driver's completion callback after a crawl; if it is left null, nothing
        /// is notified.
        /// </summary>
        public Action CrawlingComplete;

        public DataCollector DataCollector { get => dataCollector; set => dataCollector = value; }
        public bool IsWorking { get => isWorking; set { isWorking = value; RaisePropertyChanged(() => IsWorking); } }
        public bool IsCancelled { get => isCancelled; set { isCancelled = value; RaisePropertyChanged(() => IsCancelled); } }
        public string Messages { get => messages; set { messages = value; RaisePropertyChanged(() => Messages); } }

        public CrawlerViewModel()
        {
        }

        public CrawlerViewModel(AsyncWebDriver asyncWebDriver)
        {
            this.asyncDriver = asyncWebDriver;
        }

        /// <summary>
        /// If there is no driver, as with the parameterless constructor, no crawl runs and the view
        /// is closed instead.
        /// </summary>
        public void Start(ProjectContext context)
        {
            log.Debug("Starting project " + context.ProjectFile);
            projectContext = context;
            Messages = "Starting the crawler. Project: " + context.ProjectFile + Environment.NewLine;

            if (this.asyncDriver != null)
            {
                Action<IWebDriver> doCrawlingAction = (driver) =>
                {
                    if (driver == null)
                        return;

                    // Taken before any crawling so that the finally block can put the browser back
                    // the way it was.
                    BrowserState browserState = BrowserState.Capture(driver);
                    ResponseType restoreResponseType = ResponseType.FULL;
                    // If the browser is already on the project's start URL, the restore uses
                    // EXCLUDE_TEMPLATE instead of FULL.
                    if (projectContext.Project.StartUrl == driver.Url)
                    {
                        restoreResponseType = ResponseType.EXCLUDE_TEMPLATE;
                    }

                    try
                    {
                        this.BeforeProcessing(driver);
                        this.crawlerMonitor.MessageLogged += (msg) =>
                        {
                            // The monitor can fire on the driver's thread, so the text is appended
                            // through the UI dispatcher.
                            UIAction.Invoke(() =>
                            {
                                Messages += msg + System.Environment.NewLine;
                            });
                        };

                        IsWorking = true;
                        this.DataCollector = DataCollector.Create(projectContext.Project.DataCollectorType);
                        Crawler.ProcessProject(driver, projectContext.Project, this.DataCollector, this.crawlerMonitor);
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // A restore error is only reported to the monitor, so it cannot replace an
                        // exception thrown by the crawl itself.
                        try
                        {
                            browserState.Restore(driver, restoreResponseType, projectContext.Project.Template.Delay);
                        }
                        catch (Exception ex)
                        {
                            crawlerMonitor.Report("Restore failed: " + ex.Message);
                        }

                    }
                };

                // Passed to the driver as its completion callback; it resets IsWorking and then
                // notifies any CrawlingComplete listener.
                SendOrPostCallback cancelCompleteCallback = (s) =>
                {
                    IsWorking = false;
                    if (this.CrawlingComplete != null)
                        this.CrawlingComplete();
                };
                this.asyncDriver.PerformAction(doCrawlingAction, cancelCompleteCallback);
                return;
            }

            this.CloseView();
        }

        public virtual void BeforeProcessing(IWebDriver driver)
        {
            return;
        }

        public override void OnDetached()
        {
            this.StopCrawler();
            base.OnDetached();
        }

        public override void Dispose()
        {
            this.StopCrawler();
            base.Dispose();
        }

        public void StopCrawler()
        {
            // Does nothing unless a crawl is in progress and a monitor exists; calling it again
            // only sets the same flags again.
            if (this.IsWorking && this.crawlerMonitor != null)
            {
                ShowToast("Restoring browser state...", ToastDuration.Long);
                IsCancelled = true;
                crawlerMonitor.Report("Crawling cancelled");
                crawlerMonitor.CrawlingCancelled = true;
            }
        }
    }
}
