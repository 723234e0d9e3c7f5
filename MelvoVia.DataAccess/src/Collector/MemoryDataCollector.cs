/*
 * Keeps scraped results in process memory. SaveProject resets the row and table lists and builds
 * one OutputTable for each data group of each template. Each later SaveDataRows call turns
 * DataRows into OutputRows linked to a WebPage per URL, to the table whose id matches the row's
 * group id, and to columns found by tag id. All lists and the context are static, so every
 * instance shares them, and a new project clears rows and tables but not web pages.
 * GetDataCollectorOutput then indexes tables, columns, rows by parent id and items by row id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelvoVia.DataModel.CollectedData;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using log4net;

namespace MelvoVia.DataAccess.Collector
{
    public class MemoryDataCollector : DataCollector
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static List<OutputRow> outputRows = new List<OutputRow>();
        private static List<OutputTable> outputTables = new List<OutputTable>();
        private static OutputContext outputContext = new OutputContext();

        /// <summary>
        /// SaveProject never resets this list, so a URL met in an earlier project reuses its
        /// existing WebPage.
        /// </summary>
        private static List<WebPage> webPages = new List<WebPage>();

        public MemoryDataCollector()
        {
           
        }

        public override string ConnectionString => "";

        /// <summary>
        /// These are instance properties over static fields, so setting them through one collector
        /// changes what every collector sees.
        /// </summary>
        public List<OutputRow> OutputRows
        {
            get => outputRows;
            set => outputRows = value;
        }

        public List<OutputTable> OutputTables
        {
            get => outputTables;
            set => outputTables = value;
        }

        public static List<WebPage> WebPages
        {
            get => webPages;
            set => webPages = value;
        }

        public static OutputContext OutputContext
        {
            get => outputContext;
            set => outputContext = value;
        }

        protected override void SaveProject(Project project)
        {

            // Each project gets a fresh Guid and the current local time; ImagesFolder comes from
            // the base class.
            OutputContext = new OutputContext()
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                OutputSettings = project.OutputSettings,
                DownloadFolder = ImagesFolder,
            };

            // Rows from any earlier project are dropped here, so SaveDataRows must run after
            // SaveProject to find matching tables.
            outputRows = new List<OutputRow>();
            outputTables = new List<OutputTable>();

            foreach (Template t in project.GetTemplates())
            {
                foreach (DataGroup dg in t.DataGroups)
                {
                    OutputTable outputTable = new OutputTable(dg);
                    outputTables.Add(outputTable);
                }
            }

        }

        protected override void SaveDataRows(Uri uri, List<DataRow> dataRows)
        {
            // Pages match on OriginalString, so two spellings of the same address become two
            // separate WebPage entries.
            WebPage webPage = webPages.Where(wp => wp.Url == uri.OriginalString).FirstOrDefault();
            if (webPage == null)
            {
                webPage = new WebPage()
                {
                    Url = uri.OriginalString
                };

                webPages.Add(webPage);
            }

            foreach (var dataRow in dataRows)
            {
                // A row whose DataGroupId matches no table gets a null OutputTable.
                OutputTable outputTable = outputTables
                    .Where(t => t.Id == dataRow.DataGroupId)
                    .FirstOrDefault();
                // rowIndex lives in the base class and keeps counting across calls. Items whose
                // tag is in nonContentElementIds are left out, and each column is looked up by tag
                // id across the columns of all tables, giving null when none matches.
                OutputRow orow = new OutputRow()
                {
                    Id = dataRow.Id,
                    RowIndex = rowIndex++,
                    WebPage = webPage,
                    ParentOutputRow_Id = dataRow.ParentDataRowId,
                    OutputTable = outputTable,
                    OutputItems = dataRow.DataItems
                        .Where(di => !nonContentElementIds.Contains(di.DataTagId))
                        .Select(di => new OutputItem()
                        {
                            Id = di.Id,
                            OutputColumn = outputTables.SelectMany(t => t.OutputColumns)
                                .Where(c => c.Id == di.DataTagId).FirstOrDefault(),
                            Data = di.Data
                        }).ToList(),
                };
                // The back-link to the row is what GetDataCollectorOutput later uses to group
                // items by row id.
                orow.OutputItems.ForEach((item) => item.OutputRow = orow);
                outputRows.Add(orow);
            }
        }

        public override int TotalRows()
        {
            return outputRows.Count();
        }

        public override int TotalItems()
        {
            // Every item is counted, including those with empty Data that Print skips.
            return outputRows
                .SelectMany(r => r.OutputItems)
                .Count();
        }

        public override void Print()
        {
            int count = 0;
            Console.WriteLine("Total Rows: " + TotalRows());
            foreach (OutputRow outputRow in outputRows)
            {
                foreach (OutputItem outputItem in outputRow.OutputItems)
                {
                    if (!string.IsNullOrEmpty(outputItem.Data))
                    {
                        // Only the first four characters of each id are shown, and "Null" marks a
                        // row without a parent.
                        Console.WriteLine((outputRow.ParentOutputRow_Id == null ? "Null " : outputRow.ParentOutputRow_Id.ToString().Substring(0, 4)) + " \t" + outputRow.Id.ToString().Substring(0, 4) + " \t" + outputRow.OutputTable.TableName + ": " + count + " \t" + outputItem.OutputColumn.ColumnName + " = " + outputItem.Data);
                    }

                }

                // count follows row position, so it still advances for rows that printed nothing.
                count++;

            }

        }

        public override DataCollectorOutput GetDataCollectorOutput()
        {
            DataCollectorOutput dco = new DataCollectorOutput();

            log.Debug("Loading collected Information...");

            // ToDictionary throws if two tables, or two columns below, share an id.
            dco.OutputTables = outputTables.ToDictionary(table => table.Id);
            dco.OutputColumns = outputTables.SelectMany(ot => ot.OutputColumns).ToDictionary(column => column.Id);
            var convertedRows = outputRows
                .Select(r => new ConverterRow()
                {
                    Id = r.Id,
                    ParentOutputRow_Id = r.ParentOutputRow_Id,
                    OutputTableId = r.OutputTable.Id,
                    RowIndex = r.RowIndex,
                    WebPage = r.WebPage
                })
                .ToList();
            convertedRows.ToDictionary(r => r.Id);

            // Each converted row takes its table from the dictionary by the id copied above.
            convertedRows.ForEach(r => r.OutputTable = dco.OutputTables[r.OutputTableId]);
            // Rows are grouped by parent id, so top-level rows sit under the null key.
            dco.OutputRows = (Lookup<Guid?, OutputRow>)convertedRows.ToLookup(r => r.ParentOutputRow_Id, r => (OutputRow) r);
            var outputItems = outputRows.SelectMany(outputRow => outputRow.OutputItems).ToList();
            // Each item is pointed at the column instance held in the dictionary.
            outputItems.ForEach(it => it.OutputColumn = dco.OutputColumns[it.OutputColumn.Id]);
            dco.OutputItems = (Lookup<Guid?, OutputItem>)outputItems.ToLookup(item => (Guid?) item.OutputRow.Id, item => item);

            log.Debug("Collected Information loaded");


            return dco;
        }

        public override OutputContext GetOutputContext()
        {
            // This is the context built by the last SaveProject, or the empty one created at
            // startup.
            return OutputContext;
        }

    }
}
