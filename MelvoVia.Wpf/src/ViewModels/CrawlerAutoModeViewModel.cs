/*
 * Saves the crawler's collected data once crawling completes, instead of showing it. Both
 * constructors register SaveData as the CrawlingComplete delegate. SaveData writes the data on a
 * BackgroundWorker thread. Its completion handler goes back through UIAction to clear IsWorking,
 * report any error and close the view.
 */
using MelvoVia.DataAccess;
using MelvoVia.WebAccess;
using Microsoft.Win32;
using log4net;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using WebDriver = OpenQA.Selenium.IWebDriver;
using System.IO;

namespace MelvoVia.Wpf.ViewModels
{
    public class CrawlerAutoModeViewModel : CrawlerViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CrawlerAutoModeViewModel()
        {
            CrawlingComplete = SaveData;
        }

        public CrawlerAutoModeViewModel(AsyncWebDriver asyncWebDriver)
        {
            this.asyncDriver = asyncWebDriver;
            CrawlingComplete = SaveData;
        }

        /// <summary>
        /// Always executable, and a new command object is built on each read. Running it only stops
        /// the crawler; the saving is done by SaveData, the completion delegate that the
        /// constructors register.
        /// </summary>
        public ICommand SaveDataCommand
        {
            get
            {
                return new Helpers.DelegateCommand(
                    obj => { return true; },
                    ExecuteSaveDataCommand);
            }
        }

        void ExecuteSaveDataCommand(object obj)
        {
            StopCrawler();
        }

        private void SaveData()
        {

            Messages = "";
            // BackgroundWorker raises RunWorkerCompleted after DoWork finishes or throws, so the
            // view is closed in both cases.
            BackgroundWorker worker = new BackgroundWorker();

            // Runs on a worker thread. A failed save is logged and passed on to the completion,
            // which shows it before the view closes.
            worker.DoWork += (sender, e) =>
            {
                try
                {
                    var outputContext = dataCollector.GetOutputContext();

                    // this is the first time Save is called, so no filename chosen yet

                    if (string.IsNullOrEmpty(outputContext.OutputSettings.DataFile))
                    {
                        // create filename csv based on project filename.                      
                        outputContext.OutputSettings.DataFile = Path.Combine(
                            Path.GetDirectoryName(projectContext.ProjectFile), 
                            Path.GetFileNameWithoutExtension(projectContext.ProjectFile) + ".csv");
                    }

                    DataSaver.Save(dataCollector);
                }
                catch (Exception ex)
                {
                    log.Error("SaveData failed", ex);
                    // Rethrowing lets BackgroundWorker hand the exception to RunWorkerCompleted as
                    // e.Error, which is where it is shown.
                    throw;
                }
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                // The handler is routed through UIAction because it touches bound properties and
                // UI hooks; when a BaseControl is hosting, that becomes Dispatcher.BeginInvoke.
                this.UIAction(() =>
                {
                    IsWorking = false;
                    if (e.Error != null)
                    {
                        ShowMessageBox(e.Error.Message, MessageBoxButton.OK, MessageBoxResult.OK);
                    }
                    // The message box comes first, so with a hosted view the error is seen before
                    // CloseView runs.
                    CloseView();
                });
            };

            IsWorking = true;
            worker.RunWorkerAsync();
        }
    }
}
