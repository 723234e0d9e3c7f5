/*
 * Describes one column of an OutputTable: an identifier, a name, a priority value and the kind of
 * data it captures.
 */
using System;

using MelvoVia.DataModel.DocumentTree;

namespace MelvoVia.DataModel.CollectedData
{
    public class OutputColumn
    {
        public Guid Id { get; set; }

        public string ColumnName { get; set; }

        public int Priority { get; set; }

        public DataCaptureType DataCaptureType { get; set; }
    }
}
