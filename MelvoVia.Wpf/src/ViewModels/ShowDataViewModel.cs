/*
 * Turns collected crawl output into tables for display and writes them to a file the user picks.
 * Start opens the collector to get its output context and converts the data source into a DataSet
 * on a background worker, sending progress through the UI dispatcher. It then publishes the table
 * list, the first table and that table's row count on the UI thread. The save command asks for a
 * file name when none is set. SaveData then writes collectedDataSet with DataSaver on another
 * worker, opens the saved file if OpenFile is set, and finally shows a licence notice.
 */
using MelvoVia.DataAccess;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.CollectedData;
using MelvoVia.Wpf.Helpers;
using MelvoVia.Wpf.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace MelvoVia.Wpf.ViewModels
{
    public class ShowDataViewModel : BaseViewModel
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Decides whether SaveData opens the written file afterwards; the constructor sets it to
        /// true.
        /// </summary>
        private bool openFile;
        private OutputContext outputContext;
        private DataTable collectedData;
        private DataSet collectedDataSet;
        private ExtendedObservableCollection<DataTable> collectedDataTables;
        /// <summary>
        /// Starts as true so the view shows as busy before Start has produced any data.
        /// </summary>
        private bool isWorking = true;
        private int progressPercentage;
        private string messages;
        private int totalRows;

        public bool OpenFile
        {
            get { return openFile; }
            set
            {
                openFile = value;
                RaisePropertyChanged(() => OpenFile);
            }
        }

        public OutputContext OutputContext
        {
            get { return outputContext; }
            set
            {
                outputContext = value;
                RaisePropertyChanged(() => OutputContext);
            }
        }

        public DataTable CollectedData
        {
            get { return collectedData; }
            set
            {
                collectedData = value;
                RaisePropertyChanged(() => CollectedData);
            }
        }

        /// <summary>
        /// Raises no change notification. Start replaces it with the conversion result, and
        /// SaveData writes whatever it holds at that moment.
        /// </summary>
        public DataSet CollectedDataSet { get => collectedDataSet; set => collectedDataSet = value; }

        public ExtendedObservableCollection<DataTable> CollectedDataTables
        {
            get => collectedDataTables;
            set
            {
                collectedDataTables = value;
                RaisePropertyChanged(() => CollectedDataTables);
                RaisePropertyChanged(() => IsDataTableSelectorVisible);
            }
        }

        /// <summary>
        /// A table selector is only useful when there are two or more tables, so null, zero or one
        /// table hides it. It has no field of its own, which is why the CollectedDataTables setter
        /// raises this property as well.
        /// </summary>
        public bool IsDataTableSelectorVisible
        {
            get
            {
                if (CollectedDataTables == null || CollectedDataTables.Count <= 1)
                    return false;
                else
                    return true;
            }
        }

        public bool IsWorking
        {
            get => isWorking;
            set
            {
                isWorking = value;
                RaisePropertyChanged(() => IsWorking);
            }
        }

        public int ProgressPercentage
        {
            get
            {
                return progressPercentage;
            }
            set
            {
                // Skips the notification when the value has not changed, so repeated percentages
                // from the progress callback raise no extra events.
                if (progressPercentage != value)
                {
                    progressPercentage = value;
                    RaisePropertyChanged(() => ProgressPercentage);
                }
            }
        }

        public string Messages { get => messages; set { messages = value; RaisePropertyChanged(() => Messages); } }
        public int TotalRows { get => totalRows; set { totalRows = value; RaisePropertyChanged(() => TotalRows); } }

        /// <summary>
        /// Gives SaveData a one-table DataSet named "Table 1" to work with until Start replaces it.
        /// </summary>
        public ShowDataViewModel()
        {
            this.OutputContext = new OutputContext();
            this.OpenFile = true;
            this.collectedDataSet = new DataSet();
            collectedDataSet.Tables.Add(new DataTable("Table 1"));
        }

        /// <summary>
        /// The same connection string is used both to open the collector for its output context and
        /// to read the data through OutputDataConverter.
        /// </summary>
        public void Start(string connectionString)
        {
            this.Messages = "Converting Data to Table Format..." + Environment.NewLine + connectionString;

            var worker = new System.ComponentModel.BackgroundWorker();
            // Runs off the UI thread, so changes to bound properties are sent through
            // UIAction.Invoke.
            worker.DoWork += (sender, e) =>
            {
                try
                {
                    this.OutputContext = DataCollector.Open(connectionString).GetOutputContext();
                    // Each progress value p from the converter is posted to the UI thread and
                    // stored in ProgressPercentage.
                    collectedDataSet = OutputDataConverter.GetDataSet(connectionString, p => UIAction.Invoke(() => this.ProgressPercentage = p));
                    // If the result is null or has no tables, the earlier tables stay on screen
                    // and only the busy state ends.
                    if (collectedDataSet != null && collectedDataSet.Tables.Count > 0)
                    {
                        UIAction.Invoke(() =>
                        {
                            try
                            {
                                // Copies the tables into a list because DataTableCollection is not
                                // generic. For example, a set with tables A and B lists both,
                                // shows A with A's row count, and makes the selector visible.
                                List<DataTable> list = new List<DataTable>();
                                foreach (DataTable dataTable in collectedDataSet.Tables)
                                {
                                    list.Add(dataTable);
                                }
                                this.CollectedDataTables = new ExtendedObservableCollection<DataTable>(list);
                                this.CollectedData = collectedDataSet.Tables[0];
                                this.TotalRows = this.CollectedData.Rows.Count;

                            }
                            catch (Exception ex)
                            {
                                log.Error("Conversion  failed", ex);
                                ShowMessageBox("Conversion  failed", MessageBoxButton.OK, MessageBoxResult.OK);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while opening the collector or converting the data; the
                    // inner catch handles errors that happen while publishing results on the UI
                    // thread.
                    log.Error("Convertion  failed", ex);
                    UIAction.Invoke(() =>
                    {
                        ShowMessageBox("Convertion  failed", MessageBoxButton.OK, MessageBoxResult.OK);
                    });
                }
            };

            // Runs after DoWork whatever the outcome, so the busy state always ends and the
            // conversion message is cleared.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                UIAction.Invoke(() => { IsWorking = false; });
                this.Messages = "";
            };

            IsWorking = true;
            worker.RunWorkerAsync();
        }

        public override void OnDetached()
        {
            base.OnDetached();
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        #region commands

        /// <summary>
        /// Each read of this property builds a new command, and its can-execute check always
        /// returns true.
        /// </summary>
        public ICommand BackToEditCommand
        {
            get
            {
                return new DelegateCommand(
                    (obj) => true,
                    ExecuteBackToEditCommand);
            }
        }

        private void ExecuteBackToEditCommand(object obj)
        {
            // Closes this view through the UI dispatcher.
            UIAction.Invoke(() => { this.CloseView(); });
        }

        public ICommand SaveDataCommand
        {
            get
            {
                return new MelvoVia.Wpf.Helpers.DelegateCommand
                    ((obj) => CanExecuteSaveDataCommand(),
                    ExecuteSaveDataCommand);
            }
        }

        private bool CanExecuteSaveDataCommand()
        {
            return true;
        }

        /// <summary>
        /// A DataFile that is already set is reused without asking. If none is set, a false result
        /// from the file dialog stops the save.
        /// </summary>
        private void ExecuteSaveDataCommand(object obj)
        {
            if (string.IsNullOrEmpty(this.OutputContext.OutputSettings.DataFile))
            {
                if (!SelectDataFileName())
                {
                    return;
                }
            }

            UIAction.Invoke(() => { SaveData(); });
        }

        private void SaveData()
        {
            this.Messages = "";
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                try
                {
                    // Writes collectedDataSet, the whole converter result, not just the table
                    // currently shown.
                    new DataSaver(this.collectedDataSet, this.OutputContext.OutputSettings, this.OutputContext.DownloadFolder).Save();
                    // Waits one second before the UI update and before opening the file.
                    Thread.Sleep(1000);
                    UIAction.Invoke(() =>
                    {
                        IsWorking = false;
                        // The written file is launched through StartFileProcess only when OpenFile
                        // is set; either way IsWorking has already been cleared above.
                        if (this.OpenFile)
                        {
                            this.Messages = "Opening file " + this.OutputContext.OutputSettings.DataFile;
                            StartFileProcess(this.OutputContext.OutputSettings.DataFile);
                        }
                    });
                }
                catch (Exception exception)
                {
                    log.Error("SaveData failed", exception);
                    UIAction.Invoke(() =>
                    {
                        IsWorking = false;
                        ShowMessageBox(exception.Message, MessageBoxButton.OK, MessageBoxResult.OK);
                    });
                }
            };

            // Runs after the save whether it succeeded or failed and sets the message from the
            // licence state. Any error in this block is swallowed, so the licence check never
            // turns into a failure message.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                UIAction.Invoke(() => 
                {
                    try
                    {
                        MelvoVia.Licensing.LicenseAccess licenseAccess = new Licensing.LicenseAccess();
                        // Every notice needs an unpaid licence, and the first two also need more
                        // than 10 rows in the first table. With 20 days remaining and 50 rows, the
                        // first branch shows the 10-row limit. With 7 days and 50 rows, the second
                        // branch shows the days left. With 0 days and any table present, the third
                        // branch applies. A paid licence clears the message.
                        if (!licenseAccess.IsPaidLicense() && licenseAccess.RemainingDays() > 15 && collectedDataSet.Tables.Count > 0 && collectedDataSet.Tables[0].Rows.Count > 10)
                        {
                            this.Messages = "Free edition: Output is limited to " + 10 + " rows";
                        }
                        else if (!licenseAccess.IsPaidLicense() && licenseAccess.RemainingDays() < 15 && licenseAccess.RemainingDays() > 0 && collectedDataSet.Tables.Count > 0 && collectedDataSet.Tables[0].Rows.Count > 10)
                        {
                            this.Messages = $"Free edition: {licenseAccess.RemainingDays()} days remaining in trial";
                        }
                        else if (!licenseAccess.IsPaidLicense() && collectedDataSet.Tables.Count > 0)
                        {
                            this.Messages = "Free edition:  Trial Expired, No Export allowed";
                        }
                        else
                        {
                            this.Messages = "";
                        }
                    }
                    catch { }
                });
            };

            IsWorking = true;
            worker.RunWorkerAsync();
        }

        public ICommand GetFileNameCommand
        {
            get
            {
                return new DelegateCommand(
                    (obj) => CanExecuteGetFileNameCommand(),
                    ExecuteGetFileNameCommand);
            }
        }

        private bool CanExecuteGetFileNameCommand()
        {
            return true;
        }

        private void ExecuteGetFileNameCommand(object obj)
        {
            SelectDataFileName();
        }

        private bool SelectDataFileName()
        {
            // Pairs of label and pattern for the dialog filter, offering CSV, Excel, SQL, XML and
            // HTML output.
            var fileTypes = @"CSV Unicode|*.csv|Excel|*.xlsx|SQL script|*.sql|XML|*.xml|HTML|*.html";
            Action<string> onFileSelected = (fileName) =>
            {
                this.OutputContext.OutputSettings.DataFile = fileName;
                // OutputContext is raised again so that bindings to its nested OutputSettings pick
                // up the new DataFile.
                RaisePropertyChanged(() => this.OutputContext);
            };

            // Append mode needs an existing file, so it uses an open dialog; otherwise a save
            // dialog lets the user name a new file.
            if (this.OutputContext.OutputSettings.Append)
            {
                return ShowOpenFileDialog(fileTypes, null, onFileSelected);
            }
            else
            {
                return ShowSaveFileDialog(fileTypes, null, onFileSelected);
            }
        }

        #endregion
    }
}
