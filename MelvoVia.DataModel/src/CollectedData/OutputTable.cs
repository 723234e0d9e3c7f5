/*
 * Defines the shape of a table of collected output: its columns, its rows, and settings for how
 * data is saved and how columns are added. A table is either built empty with defaults or derived
 * from a DataGroup, whose data tags become its columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelvoVia.DataModel.Wrapper;

namespace MelvoVia.DataModel.CollectedData
{
    [Serializable]
    public class OutputTable
    {
        public Guid Id { get; set; }

        public string TableName { get; set; }

        public bool IsList { get; set; }

        public List<OutputColumn> OutputColumns { get; set; }

        public List<OutputRow> OutputRows { get; set; }

        public SaveDataMethod SaveDataMethod { get; set; }

        public AddColumnMethod AddColumnMethod { get; set; }

        public bool SaveUrl { get; set; }

        public OutputTable()
        {
            Id = Guid.Empty;
        OutputRows = new List<OutputRow>();
        OutputColumns = new List<OutputColumn>();
        SaveDataMethod = SaveDataMethod.AddRows;
        AddColumnMethod = AddColumnMethod.Default;
        SaveUrl = false;
        DataSeparator = Environment.NewLine;
        }

    /// <summary>
    /// Each data tag becomes one column, in tag order, copying its id, field name, capture type and
    /// priority. Rows always start empty here. A null group throws on the first member access.
    /// </summary>
    public OutputTable(DataGroup group)
    {
        Id = group.Id;
        TableName = group.TableName;
        IsList = group.IsList;
        OutputColumns = group.DataTags.Select(dt => new OutputColumn
        {
        Id = dt.Id,
        ColumnName = dt.FieldName,
        DataCaptureType = dt.DataCaptureType,
        Priority = dt.Priority
        }).ToList();
        OutputRows = new List<OutputRow>();
        SaveDataMethod = group.SaveDataMethod;
        AddColumnMethod = group.AddColumnMethod;
        SaveUrl = group.SaveUrl;
        DataSeparator = group.DataSeparator;
    }

    public string DataSeparator { get; set; }
    }
}
