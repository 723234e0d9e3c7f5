/*
 * Represents one row of collected output inside an OutputTable, with its cells, its source WebPage
 * and an optional parent row id; construction assigns a new Guid and an empty cell list.
 */
using System;
using System.Collections.Generic;

namespace MelvoVia.DataModel.CollectedData
{
    public class OutputRow
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Position of the row within its table.
        /// </summary>
        public int RowIndex { get; set; }
        public virtual List<OutputItem> OutputItems { get; set; }
        public virtual WebPage WebPage { get; set; }
        public Guid? ParentOutputRow_Id { get; set; }
        public virtual OutputTable OutputTable { get; set; }

        public OutputRow()
        {
            Id = Guid.NewGuid();
            OutputItems = new List<OutputItem>();
        }
    }
}
