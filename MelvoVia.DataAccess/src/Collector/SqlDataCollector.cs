/*
 * Stores the data gathered by a crawl in a database reached by one connection string, and reads it
 * back for output. SaveProject writes an OutputContext and one OutputTable per data group of each
 * template. SaveDataRows then adds rows and items and links them to their table and column by id
 * lookups in that same database, so those links resolve only after the project has been saved.
 * Every operation opens and disposes its own context, and the only state kept between calls is the
 * connection string and the cached OutputContext.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using MelvoVia.DataAccess.DbContexts;
using MelvoVia.DataModel.CollectedData;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;

namespace MelvoVia.DataAccess.Collector
{
    /// <summary>
    /// Keeps collected data in a database through CollectedDataContext, the counterpart of
    /// MemoryDataCollector. Each save uses a short-lived context.
    /// </summary>
    public class SqlDataCollector : DataCollector
    {
        private readonly string connectionString;
        private OutputContext outputContext;

        /// <summary>
        /// A new database file in the data cache folder.
        /// </summary>
        public SqlDataCollector()
            : this(ConnectionManager.GetConnectionString(Locations.GetNewFilename(Locations.DataCacheFolder, "CollectedData", "sdf")))
        {
        }

        /// <summary>
        /// An existing database, opened to read what it holds.
        /// </summary>
        public SqlDataCollector(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public override string ConnectionString => connectionString;

        private CollectedDataContext CreateContext()
        {
            return new CollectedDataContext(connectionString);
        }

        protected override void SaveProject(Project prj)
        {
            // Setting the initializer before this save's first context means
            // CollectedDataInitializer prepares the database when the context first uses it.
            Database.SetInitializer(new CollectedDataInitializer());
            using (var context = CreateContext())
            {
                // GetOutputContext picks the newest of these by Date, so a later save in the same
                // database supersedes this record.
                context.OutputContexts.Add(new OutputContext()
                {
                    Id = Guid.NewGuid(),
                    Date = DateTime.Now,
                    OutputSettings = prj.OutputSettings,
                    DownloadFolder = ImagesFolder
                });
                foreach (Template t in prj.GetTemplates())
                {
                    foreach (DataGroup dg in t.DataGroups)
                    {
                        context.OutputTables.Add(new OutputTable(dg));
                    }
                }
                context.SaveChanges();
            }
        }

        protected override void SaveDataRows(Uri uri, List<DataRow> dataRows)
        {
            using (var context = CreateContext())
            {
                // A page already stored is reused, so rows from repeat visits share one WebPage;
                // matching is on OriginalString, so differently written forms of one address stay
                // separate.
                WebPage webPage = context.WebPages.FirstOrDefault(wp => wp.Url == uri.OriginalString);
                if (webPage == null)
                {
                    webPage = context.WebPages.Add(new WebPage() { Url = uri.OriginalString });
                }

                foreach (var dataRow in dataRows)
                {
                    Guid? tableId = dataRow.DataGroupId;
                    // rowIndex keeps counting across calls (0, 1, 2… for the first three rows
                    // saved), which fixes the order GetDataCollectorOutput sorts by; OutputTable
                    // is null when no table with that id exists.
                    var orow = new OutputRow()
                    {
                        Id = dataRow.Id,
                        RowIndex = rowIndex++,
                        WebPage = webPage,
                        ParentOutputRow_Id = dataRow.ParentDataRowId,
                        OutputTable = context.OutputTables.FirstOrDefault(t => t.Id == tableId)
                    };
                    // Items whose tag is listed in nonContentElementIds are left out; each other
                    // item gets its column by tag id, null when none matches.
                    foreach (var di in dataRow.DataItems.Where(di => !nonContentElementIds.Contains(di.DataTagId)))
                    {
                        Guid? columnId = di.DataTagId;
                        orow.OutputItems.Add(new OutputItem()
                        {
                            Id = di.Id,
                            OutputColumn = context.OutputColumns.FirstOrDefault(c => c.Id == columnId),
                            Data = di.Data,
                            OutputRow = orow
                        });
                    }
                    context.OutputRows.Add(orow);
                }
                // One SaveChanges per call writes the page, rows and items of the batch together.
                context.SaveChanges();
            }
        }

        public override int TotalRows()
        {
            using (var context = CreateContext())
            {
                return context.OutputRows.Count();
            }
        }

        public override int TotalItems()
        {
            using (var context = CreateContext())
            {
                return context.OutputItems.Count();
            }
        }

        public override void Print()
        {
            Console.WriteLine("Total Rows: " + TotalRows());
        }

        public override DataCollectorOutput GetDataCollectorOutput()
        {
            using (var context = CreateContext())
            {
                var dco = new DataCollectorOutput();
                dco.OutputTables = context.OutputTables.Include(t => t.OutputColumns).ToDictionary(t => t.Id);
                // Columns come from the tables just loaded with Include; ToDictionary throws if
                // two columns share an id.
                dco.OutputColumns = dco.OutputTables.Values.SelectMany(t => t.OutputColumns).ToDictionary(c => c.Id);
                var rows = context.OutputRowsQuery().Include(r => r.WebPage).OrderBy(r => r.RowIndex).ToList();
                // Grouping by parent id puts top-level rows under the null key and children under
                // their parent's id, each group in RowIndex order because the list was sorted
                // first.
                dco.OutputRows = (Lookup<Guid?, OutputRow>)rows.ToLookup(r => r.ParentOutputRow_Id);
                // OutputRow is included so i.OutputRow.Id can be read after the context is
                // disposed.
                dco.OutputItems = (Lookup<Guid?, OutputItem>)context.OutputItems.Include(i => i.OutputColumn).Include(i => i.OutputRow).ToList()
                    .ToLookup(i => (Guid?)i.OutputRow.Id);
                return dco;
            }
        }

        /// <summary>
        /// The same instance on every call, so settings made on it are seen by later readers.
        /// </summary>
        public override OutputContext GetOutputContext()
        {
            if (outputContext == null)
            {
                using (var context = CreateContext())
                {
                    // Read once and cached; when nothing is stored, an empty OutputContext is
                    // cached and later saves are not re-read.
                    outputContext = context.OutputContexts.OrderByDescending(c => c.Date).FirstOrDefault() ?? new OutputContext();
                }
            }
            return outputContext;
        }
    }
}
