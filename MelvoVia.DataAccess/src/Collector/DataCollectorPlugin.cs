/*
 * Loads an assembly from a file path, finds a type named ICollectorPlugin in it and the first type
 * implementing that, creates an instance, and forwards Open, Add and Close to it through dynamic
 * binding. Add flattens each data row into a dictionary from field name to data, dropping
 * non-content tags. It passes that dictionary along with the group's table name and the row and
 * parent row ids. DataCollector calls Open once, Add for each batch, then Close.
 */
using MelvoVia.DataModel.DocumentTree;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelvoVia.DataAccess.Collector
{
    public class DataCollectorPlugin
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Dynamic, so Open, Add and Close are bound at run time and a missing or mismatched method
        /// throws only when called.
        /// </summary>
        private dynamic pluginObject;
        /// <summary>
        /// Maps a data group id to the table name passed with each row.
        /// </summary>
        private IDictionary<Guid?, string> tables = new Dictionary<Guid?, string>();
        private List<Guid?> nonContentElementIds = new List<Guid?>();

        private DataCollectorPlugin(object obj, IDictionary<Guid?, string> tables, List<Guid?> nonContentElements)
        {
            this.pluginObject = obj;
            this.tables = tables;
            this.nonContentElementIds = nonContentElements;
        }

        /// <summary>
        /// Creates a new DataCollector (from the specified .dll file) and exposes methods to manage it.
        /// </summary>
        public static DataCollectorPlugin CreatePlugin(string fileName)
        {
            return CreatePlugin(fileName, new Dictionary<Guid?, string>(), new List<Guid?>());
        }
        /// <summary>
        /// Throws if the file is missing, if no type is named ICollectorPlugin, or if no type
        /// implements it. Only the first match is used.
        /// </summary>
        public static DataCollectorPlugin CreatePlugin(string fileName, IDictionary<Guid?, string> tables, List<Guid?> nonContentElements)
        {
            if (!System.IO.File.Exists(fileName))
                throw new Exception("Plugin dll file does not exist at " + fileName);

            // Load the plugin assembly
            System.Reflection.Assembly pluginAssembly = Assembly.LoadFrom(fileName);

            // Get the interface definition
            Type pluginInterface = pluginAssembly.GetTypes().Where(type => type.Name == "ICollectorPlugin").FirstOrDefault();
            if (pluginInterface == null)
                throw new Exception("ICollectorPlugin interface is not defined in the specified dll");

            // get the type that implements it
            Type pluginType = pluginAssembly.GetTypes().Where(type => type.GetInterfaces().Contains(pluginInterface)).FirstOrDefault();
            if (pluginType == null)
                throw new Exception("No class that implements ICollectorPlugin in the specified dll");

            // Needs a public parameterless constructor on the implementing type.
            dynamic pluginInstance = Activator.CreateInstance(pluginType);
            return new DataCollectorPlugin(pluginInstance, tables, nonContentElements);
        }
        /// <summary>
        /// Pass data to the plugin.
        /// </summary>
        public void Add(List<DataRow> dataRows)
        {
            // Each row's DataGroupId must be a key in tables, and field names must be unique
            // within the row, or this throws.
            foreach (var dr in dataRows)
                pluginObject?.Add(dr.DataItems.Where(di => !nonContentElementIds.Contains(di.DataTagId)).ToDictionary(item => item.FieldName, item => item.Data), tables[dr.DataGroupId], dr.Id, dr.ParentDataRowId);
        }
        /// <summary>
        /// Closes the plugin.
        /// </summary>
        public void Close()
        {
            pluginObject?.Close();
        }
        /// <summary>
        /// Opens the plugin for writing data.
        /// </summary>
        public void Open()
        {
            pluginObject?.Open();
        }
    }
}
