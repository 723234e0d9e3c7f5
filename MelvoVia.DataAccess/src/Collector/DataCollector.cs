/*
 * Abstract base for collectors that take extracted data rows for a project and store them, either
 * through a subclass's SaveProject and SaveDataRows or through an optional plugin DLL. SetProject
 * must come first. It builds the tag-id lists used later, opens the plugin and starts the project
 * save. Every save runs on its own background thread. An AutoResetEvent makes each new thread wait
 * for the previous one to signal, for up to 60 seconds. WaitToFinish waits for the last save and
 * closes the plugin, while Create and Open choose the memory or SQL subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.DataModel.CollectedData;
using MelvoVia.DataModel;
using log4net;
using System.Reflection;

namespace MelvoVia.DataAccess.Collector
{
    public abstract class DataCollector
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string imagesFolder = Locations.ImagesCacheFolder;

        protected DataModel.Wrapper.ImageLocation ImageLocation;
        public string ImagesFolder
        {
            get { return imagesFolder; }
            set { imagesFolder = value; }
        }

        protected List<Guid?> downloadIds = new List<Guid?>();
        protected List<Guid?> nonContentElementIds = new List<Guid?>();

        protected int rowIndex;

        protected DataCollectorPlugin plugin;
        /// <summary>
        /// Starts signaled, so the first StartThread passes straight through and each later one
        /// waits for the thread before it.
        /// </summary>
        private AutoResetEvent resetEvent = new AutoResetEvent(true);
        /// <summary>
        /// Milliseconds, so 60000 is one minute, for both StartThread and WaitToFinish.
        /// </summary>
        private int timeout = 60000;

        protected abstract void SaveProject(DataModel.Wrapper.Project prj);
        protected abstract void SaveDataRows(Uri uri, List<DataModel.DocumentTree.DataRow> dataRows);
        public abstract string ConnectionString { get; }
        public abstract int TotalRows();
        public abstract int TotalItems();
        public abstract void Print();
        public abstract DataCollectorOutput GetDataCollectorOutput();
        public abstract OutputContext GetOutputContext();

        public void SetProject(DataModel.Wrapper.Project project)
        {
            // Fresh lists, so ids from a previously set project are not carried over.
            downloadIds = new List<Guid?>();
            nonContentElementIds = new List<Guid?>();

            ImageLocation = project.OutputSettings.ImageLocation;
            project.GetTemplates().ForEach(template =>
            {
                // Data from tags captured as Image or Zonal is treated as a file reference and
                // downloaded in Add.
                downloadIds.AddRange(template.DataGroups.SelectMany(g => g.DataTags).Where(c => c.DataCaptureType == DataModel.DocumentTree.DataCaptureType.Image || c.DataCaptureType == DataModel.DocumentTree.DataCaptureType.Zonal).Select(c => (Guid?)c.Id));
                // Tags that are not collectable are dropped from the rows handed to the plugin.
                nonContentElementIds.AddRange(template.DataGroups.SelectMany(dg => dg.DataTags.Where(dt => !dt.IsCollectable)).Select(dt => (Guid?)dt.Id));
            });
         
            if (!string.IsNullOrEmpty(project.DataCollectorPlugin))
            {
                try
                {
                    // ToDictionary throws on a repeated group id. Any failure here is caught
                    // below, leaves plugin null and sends rows to SaveDataRows instead.
                    plugin = DataCollectorPlugin.CreatePlugin(project.DataCollectorPlugin, project.GetTemplates().SelectMany(t => t.DataGroups).ToDictionary(g => (Guid?)g.Id, g => g.GroupName), nonContentElementIds);
                    plugin?.Open();
                }
                catch (Exception ex)
                {
                    plugin = null;
                    log.Error(ex);
                }
            }
                

            // Queued like every save, so the first Add waits for the project save to signal or
            // time out.
            StartThread(() => SaveProject(project));
        }
        public void Add(List<DataModel.DocumentTree.DataRow> dRows, Uri uri, string cookieString)
        {
            if (dRows == null)
                return;

            List<DataModel.DocumentTree.DataRow> dataRows = new List<DataModel.DocumentTree.DataRow>();
            // The background thread works on the rows returned by Clone, not on the caller's list.
            dataRows.AddRange(dRows.Select(dr => dr.Clone()));

            StartThread(delegate
            {
                try
                {
                    // With Zip image location, the data stays as it came. Otherwise each matching
                    // item's Data is replaced by the DownloadFile result.
                    if (ImageLocation != DataModel.Wrapper.ImageLocation.Zip)
                    {
                        foreach (var item in dataRows.SelectMany(dr => dr.DataItems).Where(di => downloadIds.Contains(di.DataTagId)))
                            item.Data = FileDownloader.DownloadFile(item.Data, imagesFolder, cookieString);
                    }

                    // A plugin, when present, receives the rows instead of the subclass store,
                    // never both.
                    if (plugin == null)
                        SaveDataRows(uri, dataRows);
                    else
                        plugin?.Add(dataRows);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            });
        }
        private void StartThread(ThreadStart threadMethod)
        {
            // After the timeout, only an error is logged and the new thread is still started.
            if (!resetEvent.WaitOne(timeout))
                log.Error("Timeout while waiting for previous transaction to complete");

            Thread thread = new Thread(delegate ()
            {
                try
                {
                    threadMethod?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("Thread exception", e);
                }
                finally
                {
                    // Signals in finally, so a failing save still lets the next queued thread run.
                    resetEvent.Set();
                }
            })
            {
                Name = "Data Collector Thread"
            };
            thread.Start();
        }
        public void WaitToFinish()
        {
            // This returns after the timeout even if the last save is still running. A finished
            // save's signal is given back for the next StartThread.
            if (resetEvent != null && resetEvent.WaitOne(timeout))
                resetEvent.Set();
            // Closed only after the wait, so the plugin is not closed before the last save has had
            // up to the timeout to finish.
            plugin?.Close();
        }
        /// <summary>
        /// Any type other than Memory gives an SqlDataCollector.
        /// </summary>
        public static DataCollector Create(DataModel.Wrapper.DataCollectorType collectorType)
        {
            if (collectorType == DataModel.Wrapper.DataCollectorType.Memory)
                return new MemoryDataCollector();

            return new SqlDataCollector();
        }
        /// <summary>
        /// A null or empty connection string means the data lives in memory.
        /// </summary>
        public static DataCollector Open(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return new MemoryDataCollector();

            return new SqlDataCollector(connectionString);
        }
        }
}
