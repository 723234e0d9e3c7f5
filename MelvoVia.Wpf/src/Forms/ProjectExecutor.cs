using MelvoVia.DataAccess;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.ApplicationSettings;
using MelvoVia.DataModel.Browser;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.WebAccess;
using MelvoVia.WebAccess.Processor;
using log4net;
using OpenQA.Selenium;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace MelvoVia.Wpf.Forms
{
    /// <summary>
    /// Auto mode (-c): crawls one project in a browser of its own, saves the data and calls the
    /// exit handler. It uses no view model, as those need WPF.
    /// </summary>
    public class ProjectExecutor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string projectFile;
        private readonly bool headlessMode;
        private readonly bool disableImages;
        private readonly string browser;
        private readonly string browserWindowSize;
        private readonly Action exitHandler;

        /// <summary>
        /// A scheduled task gets the project path in single quotes (CreateScheduledTask replaces the
        /// double quotes), so both kinds are trimmed.
        /// </summary>
        public ProjectExecutor(string projectFile, bool headlessMode, bool disableImages, string browser, string browserWindowSize, Action exitHandler)
        {
            this.projectFile = projectFile?.Trim('\'', '"');
            this.headlessMode = headlessMode;
            this.disableImages = disableImages;
            this.browser = browser;
            this.browserWindowSize = browserWindowSize;
            this.exitHandler = exitHandler;
        }

        /// <summary>
        /// The browser's callbacks come back on the caller's SynchronizationContext, and so does
        /// the exit handler, after the browser was stopped. The result tells whether the crawl went
        /// through.
        /// </summary>
        public Task<bool> ExecuteAsync()
        {
            var finished = new TaskCompletionSource<bool>();
            var result = false;
            log.Info("Auto mode, project " + projectFile);
            var project = ProjectAccess.Read(projectFile);
            WindowVisitor.SkipFrames = project.IgnoreCrossDomainFrames;

            WebBrowserType webBrowser;
            Enum.TryParse(browser, true, out webBrowser);
            var asyncDriver = new AsyncWebDriver(SynchronizationContext.Current);
            asyncDriver.Start(webBrowser, headlessMode, disableImages, WindowSettings.ConvertFromString(browserWindowSize), started => { });
            asyncDriver.PerformAction(driver => result = CollectData(driver, project), done =>
            {
                asyncDriver.Dispose();
                finished.SetResult(result);
                exitHandler?.Invoke();
            });
            return finished.Task;
        }

        /// <summary>
        /// Runs on the browser's thread. The data goes to the project's data file or, when none is
        /// set, to a .csv named after the project file, as CrawlerAutoModeViewModel.SaveData does.
        /// </summary>
        private bool CollectData(IWebDriver driver, Project project)
        {
            if (driver == null)
            {
                log.Error("The browser did not start");
                return false;
            }
            try
            {
                var dataCollector = DataCollector.Create(project.DataCollectorType);
                var crawled = Crawler.ProcessProject(driver, project, dataCollector);

                var outputContext = dataCollector.GetOutputContext();
                if (string.IsNullOrEmpty(outputContext.OutputSettings.DataFile))
                {
                    outputContext.OutputSettings.DataFile = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(projectFile)),
                        Path.GetFileNameWithoutExtension(projectFile) + ".csv");
                }
                DataSaver.Save(dataCollector);
                return crawled;
            }
            catch (Exception ex)
            {
                log.Error("Auto mode failed", ex);
                return false;
            }
        }
    }
}
