/*
 * Holds collected output: columns and tables keyed by Guid id, plus rows and items grouped under
 * nullable Guid keys in lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoVia.DataModel.CollectedData;
using System.Data.SqlClient;

namespace MelvoVia.DataAccess.Collector
{
    public class DataCollectorOutput
    {
        public Dictionary<Guid, OutputColumn> OutputColumns { get; set; }
        public Dictionary<Guid, OutputTable> OutputTables { get; set; }

        public Lookup<Guid?, OutputRow> OutputRows{ get; set; }
        public Lookup<Guid?, OutputItem> OutputItems { get; set; }
    }
}
