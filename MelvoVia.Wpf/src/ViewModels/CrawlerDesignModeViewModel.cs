/*
 * Lets the user watch a crawl while designing, then choose where to go when it stops.
 * CrawlingComplete starts as ShowData, which opens a ShowDataView on the collected data and closes
 * this view. The two commands stop the crawler and set the completion to either ShowData or
 * BackToEdit, which only closes the view. BeforeProcessing may open a separate placeholder browser
 * window before work starts.
 */
using MelvoVia.Utilities;
using MelvoVia.WebAccess;
using MelvoVia.Wpf.Views;
using OpenQA.Selenium;
using log4net;
using System;
using System.Reflection;
using System.Windows.Input;
using MelvoVia.WebAccess.Processor;

namespace MelvoVia.Wpf.ViewModels
{
    public class CrawlerDesignModeViewModel : CrawlerViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CrawlerDesignModeViewModel()
        {
            CrawlingComplete = ShowData;
        }

        public CrawlerDesignModeViewModel(AsyncWebDriver asyncWebDriver)
        {
            this.asyncDriver = asyncWebDriver;
            CrawlingComplete = ShowData;
        }

        public override void BeforeProcessing(IWebDriver driver)
        {            
            // open a window of crawler info

            try
            {
                // only when the first tab opened Uri can't be changed in selenium

                if (driver.Url != projectContext.Project.StartUrl)
                {
                    // The page is an inline data: URL, so nothing is fetched; it only shows a
                    // title and a "Starting the crawler" line.
                    CrawlerAction.OpenAndSwitchToWindow(driver, $"data:text/html,<head><title>MelvoVia Crawler</title></head>" +
                        $"<body>Starting the crawler...</body>");
                }
            }
            catch
            {
                // A failure here is only logged, and processing goes on in the current window.
                log.Error("Open Window failed");
            }
        }

        public ICommand BackToEditCommand
        {
            get
            {
                return new Helpers.DelegateCommand(
                    obj => { return true; },
                    ExecuteBackToEditCommand);
            }
        }

        void ExecuteBackToEditCommand(object obj)
        {
            StopCrawler();
            // Replacing the completion delegate decides what happens when the crawl ends: the view
            // closes instead of showing data.
            CrawlingComplete = BackToEdit;
        }

        private void BackToEdit()
        {
            this.UIAction(() =>
            {
                CloseView();
            });
        }

        public ICommand ShowDataCommand
        {
            get
            {
                return new Helpers.DelegateCommand(
                    obj => { return true; },
                    ExecuteShowDataCommand);
            }
        }

        void ExecuteShowDataCommand(object obj)
        {
            StopCrawler();
            CrawlingComplete = ShowData;
        }

        private void ShowData()
        {
            this.UIAction(() =>
            {
                // Passing true asks the host to close this view once the data view is open.
                this.OpenView(new ShowDataView(dataCollector.ConnectionString), true);
            });
        }
    }
}
