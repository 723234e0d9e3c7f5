/*
 * An OutputRow extended with the Guid id of the output table that holds it.
 */
using MelvoVia.DataModel.CollectedData;
using System;

namespace MelvoVia.DataAccess.Collector
{
    public class ConverterRow: OutputRow
    {
        public Guid OutputTableId { get; set; }
    }
}
