/*
 * An OutputItem extended with the Guid ids of its output row and output column.
 */
using MelvoVia.DataModel.CollectedData;
using System;

namespace MelvoVia.DataAccess.Collector
{
    public class ConverterItem: OutputItem
    {
        public Guid OutputRowId { get; set; }
        public Guid OutputColumnId { get; set; }
    }
}
