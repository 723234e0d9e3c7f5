/*
 * Turns collector output (tables, columns, rows and items grouped by their owning row) into a
 * DataSet. Convert first copies the collector's lookups into fields, then GetRowData walks the
 * rows recursively from the top level, joining each row to the rows of its child tables and
 * applying each child table's save settings. ProcessGeneratedRows then writes the result into one
 * DataTable per output table id, linking nested rows through Row Id and ParentRow Id columns and
 * skipping repeated rows. The lookups, tables, seen-row sets and progress counter all live on the
 * instance and build up as a conversion runs; GetDataSet uses a fresh converter for each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using log4net;
using System.Reflection;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.CollectedData;

namespace MelvoVia.DataAccess
{
    public class OutputDataConverter
    {
        #region struct GeneratedColumn
        /// <summary>
        /// Used as a dictionary key; default struct equality compares both the id and the name, so
        /// a column renamed with a postfix counts as a separate key.
        /// </summary>
        public struct GeneratedColumn
        {
            public GeneratedColumn(Guid columnId, string columnName)
            {
                ColumnId = columnId;
                ColumnName = columnName;
            }
            public Guid ColumnId;
            public string ColumnName;
        }
        #endregion

        #region class GeneratedRow
        /// <summary>
        /// One flattened row: Items holds its cell values, OutputTableId names the table it goes to
        /// (null for the top level), and ChildRows holds nested rows that are written to their own
        /// tables.
        /// </summary>
        public class GeneratedRow
        {
            public GeneratedRow(Guid? outputTableId)
            {
                OutputTableId = outputTableId;
                
            }

            private GeneratedRow() { }

            public Guid? OutputTableId;
            public Dictionary<GeneratedColumn, string> Items = new Dictionary<GeneratedColumn, string>();
            public List<GeneratedRow> ChildRows = new List<GeneratedRow>();
        }
        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filled by ReadDatabaseRecords; rows are looked up by their parent row id (null for
        /// top-level rows) and items by the id of the row that owns them.
        /// </summary>
        private Dictionary<Guid, OutputColumn> outputColumns;
        private Dictionary<Guid, OutputTable> outputTables;
        private ILookup<Guid?, OutputRow> outputRows;
        private ILookup<Guid?, OutputItem> outputItems;
        /// <summary>
        /// Linking columns added by ProcessGeneratedRows: a parent row gets a 1-based Row Id, and
        /// each of its child rows gets that number as ParentRow Id.
        /// </summary>
        private static string PARENTROW_ID = "ParentRow Id";
        private static string ROW_ID = "Row Id";
        /// <summary>
        /// TotalRows is set once in ReadDatabaseRecords; ConvertedRows goes up on each GetRowData
        /// call and drives the progress percentage.
        /// </summary>
        private int TotalRows { get; set; }
        private int ConvertedRows { get; set; }

        public event Action<int> ProgressChanged;
        
        /// <summary>
        /// The handler is attached only for this one conversion and removed once Convert returns.
        /// </summary>
        public static DataSet GetDataSet(string connectionString, Action<int> progressChanged)
        {
            var converter = new OutputDataConverter();
            if (progressChanged != null)
            {
                converter.ProgressChanged += progressChanged;
            }

            var dataSet = converter.Convert(connectionString);

            if (progressChanged != null)
            {
                converter.ProgressChanged -= progressChanged;
            }

            return dataSet;
        }

        /// <summary>
        /// Keyed by output table id; GetDataTable creates a table and its empty seen-key set
        /// together, so every table has a set.
        /// </summary>
        Dictionary<Guid?, DataTable> dataTables = new Dictionary<Guid?, DataTable>();
        Dictionary<Guid?, HashSet<string>> seenRowKeysByTable = new Dictionary<Guid?, HashSet<string>>();

        public OutputDataConverter()
        {
        }

        public DataSet Convert(string connectionString)
        {
            return Convert(MelvoVia.DataAccess.Collector.DataCollector.Open(connectionString));
        }

        /// <summary>
        /// ReadDatabaseRecords has to run first, because GetRowData reads the lookups it fills.
        /// </summary>
        public DataSet Convert(DataCollector dc)
        {
            log.Debug("Converting to Data Table");
            var dataSet = new DataSet();
            ReadDatabaseRecords(dc);
            log.Debug("GetRowData started");
            // A null row starts the walk at the top-level rows.
            var records = GetRowData(null);
            log.Debug("GetRowData finished. Total records  " + records.Count.ToString());
            // A parent index of 0 means these rows get no ParentRow Id column.
            ProcessGeneratedRows(records, 0);
            foreach (var dt in dataTables)
            {
                var dataTable = dt.Value;
                dataSet.Tables.Add(dataTable);
                log.Debug(dataTable.TableName + " convertion finished. Total data table rows: " + dataTable.Rows.Count.ToString());
            }
            return dataSet;
        }

        private void ProcessGeneratedRows(List<GeneratedRow> records, int parentRowIndex)
        {
            // A Row Id column is added only when some record in this batch has child rows, so leaf
            // levels carry no Row Id.
            var addRowIndex = (records.Any(q => q.ChildRows.Any()));

            foreach (var record in records)
            {
                var target = GetDataTable(record.OutputTableId);
                var seenRowKeys = seenRowKeysByTable[record.OutputTableId];
                var drow = target.NewRow();

                int rowIndex = 0;
                if (addRowIndex)
                {
                    // Taken before the row is added, so the index is 1-based: a table already
                    // holding 2 rows gives the new row Row Id 3.
                    rowIndex = target.Rows.Count + 1;
                    SetColumnValue(target, drow, rowIndex, ROW_ID);
                }
                // Nested calls happen only for records that have children, which forces
                // addRowIndex, so they always receive a positive index.
                if (parentRowIndex > 0)
                {
                    SetColumnValue(target, drow, parentRowIndex, PARENTROW_ID);
                }


                foreach (var item in record.Items)
                {

                    // Columns are created the first time a name is seen; the DataCaptureType
                    // stored here is what Writer reads later to render links and images.
                    if (!target.Columns.Contains(item.Key.ColumnName))
                    {
                        var dataColumn = target.Columns.Add(item.Key.ColumnName);
                        var outputColumn = outputColumns[item.Key.ColumnId];

                        if (outputColumns.Keys.Contains(item.Key.ColumnId))
                        {
                            dataColumn.ExtendedProperties.Add("DataCaptureType", outputColumn.DataCaptureType);
                        }
                    }

                }

                foreach (var item in record.Items)
                {
                    drow[item.Key.ColumnName] = item.Value;
                }

                // Row Id and ParentRow Id are stored as text in these string columns, so they form
                // part of the key. Duplicates are therefore caught only among rows under the same
                // parent at levels that carry no Row Id.
                var rowKey = DataRowToString(drow);
                var exists = seenRowKeys.Contains(rowKey);
                if (!exists)
                {
                    seenRowKeysByTable[record.OutputTableId].Add(rowKey);
                }

                // A repeated row that has children is still added, so those children have a parent
                // row for their ParentRow Id to point at.
                if (!exists || record.ChildRows.Any())
                {
                    target.Rows.Add(drow);

                    if (record.ChildRows.Any())
                    {
                        ProcessGeneratedRows(record.ChildRows, rowIndex);
                    }
                }

            }
        }

        /// <summary>
        /// Builds a signature from the non-empty string cells only, for example columns A="x" and
        /// B="" give "A:x;". A row whose cells are all empty gives an empty signature.
        /// </summary>
        private static string DataRowToString(DataRow drow)
        {
            var dt = drow.Table;
            var sb = new System.Text.StringBuilder();
            foreach (DataColumn dc in dt.Columns)
                if (!string.IsNullOrEmpty(drow[dc] as string)) {
                    sb.Append(dc.ColumnName);
                    sb.Append(":");
                    sb.Append(drow[dc] as string);
                    sb.Append(";");
                }

            return sb.ToString();
        }

        private static void SetColumnValue(DataTable dataTable, DataRow dr, int val, string column)
        {
            if (!dataTable.Columns.Contains(column))
            {
                dataTable.Columns.Add(column);
            }
            dr[column] = val;
        }

        /// <summary>
        /// Tables are named by the order they are created, so the first one, for the top-level
        /// rows, is "Table 1".
        /// </summary>
        private DataTable GetDataTable(Guid? tableId)
        {

            if (dataTables.ContainsKey(tableId))
            {
                return dataTables[tableId];
            }

            var dataTable = new DataTable("Table " + (dataTables.Count + 1).ToString());
            dataTables.Add(tableId, dataTable);
            seenRowKeysByTable.Add(tableId, new HashSet<string>());
            return dataTable;
        }


        /// <summary>
        /// If the collector returns no output, the fields are left untouched.
        /// </summary>
        private void ReadDatabaseRecords(DataCollector dc)
        {
            var dataCollectorOutput = dc.GetDataCollectorOutput();

            if (dataCollectorOutput != null)
            {

                this.outputTables = dataCollectorOutput.OutputTables;
                this.outputColumns = dataCollectorOutput.OutputColumns;
                this.outputRows = dataCollectorOutput.OutputRows;
                this.outputItems = dataCollectorOutput.OutputItems;
                // Counts the rows in every parent group, so this is the total number of rows at
                // all levels.
                this.TotalRows = this.outputRows.Sum(rows => rows.Count());
            }
        }

        /// <summary>
        /// Recursive: builds rows for one output row by joining it with its child tables, or for
        /// the top level when row is null. ConvertedRows counts every call, including the top-level
        /// one, and the +1 keeps the divisor nonzero. For example, with TotalRows 9, the fifth call
        /// reports 4*100/10 = 40.
        /// </summary>
        public List<GeneratedRow> GetRowData(OutputRow row)
        {
            ReportProgressChanged((ConvertedRows++) * 100 / (TotalRows + 1));

            // The children of this row are grouped by the table they belong to, and each group is
            // handled in turn.
            var childRows = outputRows[row?.Id].ToLookup(r => r.OutputTable.Id, r => r);

            // Starts from one empty row, so each child table multiplies the current set: a table
            // with 2 rows followed by one with 3 rows gives 6 rows.
            var generatedRows = new List<GeneratedRow>() { new GeneratedRow(row?.OutputTable.Id) };

            foreach (var outputTableId in childRows.Select(r => r.Key))
            {
                var childTable = outputTables[outputTableId];
                var childData = new List<GeneratedRow>();
                foreach (var r in childRows[outputTableId].OrderBy(r => r.RowIndex))
                {
                    childData.AddRange(GetRowData(r));
                }


                #region SaveDataMethodSettings
                // SingleRow merges all child rows into one row. AllUniqueValues, and any unlisted
                // method, joins the values of the same column with DataSeparator, so "a" and "b"
                // with ";" give "a;b", and repeated values are kept. None adds no items. RenameAll
                // keeps each child's values in its own column, adding the postfix "_01", "_02" and
                // so on. Child rows nested under the merged rows are not carried over.
                if(childTable.SaveDataMethod == DataModel.Wrapper.SaveDataMethod.SingleRow)
                {
                    var concatenatedRow = new GeneratedRow(childTable.Id);

                    for (var i = 0; i < childData.Count; i++)
                    {
                        var childRow = childData[i];
                        switch (childTable.AddColumnMethod)
                        {
                            case DataModel.Wrapper.AddColumnMethod.None:
                                break;
                            case DataModel.Wrapper.AddColumnMethod.AllUniqueValues:
                            default:
                                foreach (var item in childRow.Items)
                                {
                                    if (concatenatedRow.Items.ContainsKey(item.Key))
                                    {
                                        concatenatedRow.Items[item.Key] = concatenatedRow.Items[item.Key] + childTable.DataSeparator + item.Value;
                                    }
                                    else
                                    {
                                        concatenatedRow.Items.Add(item.Key, item.Value);
                                    }
                                }

                                break;
                            case DataModel.Wrapper.AddColumnMethod.RenameAll:
                                var columnPostfix = (i + 1).ToString("_#00");
                                foreach (var item in childRow.Items)
                                {
                                    concatenatedRow.Items.Add(new GeneratedColumn(item.Key.ColumnId, item.Key.ColumnName + columnPostfix), item.Value);
                                }

                                break;
                        };
                    }


                    childData.Clear();
                    childData.Add(concatenatedRow);
                }
                #endregion

                // ExportToOne places the child rows under one empty row, so ProcessGeneratedRows
                // writes them to their own table instead of joining them into the parent's
                // columns.
                if (childTable.SaveDataMethod == DataModel.Wrapper.SaveDataMethod.ExportToOne)
                {
                    var newRow = new GeneratedRow(childTable.Id);
                    newRow.ChildRows = childData;
                    childData = new List<GeneratedRow>();
                    childData.Add(newRow);
                }

                var newGeneratedRows = new List<GeneratedRow>();
                // A child table with no rows still adds one empty row, so the join does not drop
                // the parent rows.
                if (childData.Count == 0)
                {
                    childData.Add(new GeneratedRow(childTable.Id));
                }

                foreach (var generatedRow in generatedRows)
                {
                    foreach (var childRow in childData)
                    {
                        // Rows at the top level have no table id yet, so they take the child
                        // table's id.
                        var newRow = new GeneratedRow(generatedRow.OutputTableId ?? childTable.Id);

                        generatedRow.Items.ToList().ForEach(item => newRow.Items.Add(item.Key, item.Value));
                        childRow.Items.ToList().ForEach(item => newRow.Items.Add(item.Key, item.Value));
                        newRow.ChildRows.AddRange(generatedRow.ChildRows);
                        newRow.ChildRows.AddRange(childRow.ChildRows);
                        newGeneratedRows.Add(newRow);
                    }
                }

                generatedRows = newGeneratedRows;
            }

            // The row's own items, ordered by column Priority, are put back into the dictionary
            // ahead of the items gathered from its children.
            if (row != null)
            {
                foreach (var rootRow in generatedRows)
                {
                    var rootRowItems = outputItems[row.Id].OrderBy(p => p.OutputColumn.Priority).Select(p => new KeyValuePair<GeneratedColumn, string>(new GeneratedColumn(p.OutputColumn.Id, p.OutputColumn.ColumnName), p.Data)).ToList();
                    rootRowItems.AddRange(rootRow.Items);

                    rootRow.Items.Clear();
                    rootRowItems.ForEach(item =>rootRow.Items.Add(item.Key, item.Value));
                }
            }
            // Rows without items are dropped, unless they hold child rows.
            generatedRows = generatedRows.Where(r => r.Items.Any() || r.ChildRows.Any()).ToList();

            return generatedRows;
        }

        /// <summary>
        /// Raises the event only when at least one handler is attached.
        /// </summary>
        private void ReportProgressChanged(int progressPercentage)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged.Invoke(progressPercentage);
            }
        }

    }
}
