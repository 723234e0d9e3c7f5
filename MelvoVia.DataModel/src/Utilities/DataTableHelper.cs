using System.Collections;
using System.Data;
using System.Linq;

namespace MelvoVia.Utilities
{
    public static class DataTableHelper
    {
        private const string ROW_ID = "Row Id";
        private const string PARENTROW_ID = "ParentRow Id";

        /// <summary>
        /// Adds the tables, columns and rows of source to destination. Tables are matched by name;
        /// columns the destination lacks are added, and the source's column properties are copied,
        /// since properties read back from XML are only strings. Row ids of the added rows are
        /// moved past the destination's highest one, so parent links stay apart.
        /// </summary>
        public static void Append(DataSet destination, DataSet source)
        {
            int offset = destination.Tables.Cast<DataTable>()
                .Where(t => t.Columns.Contains(ROW_ID))
                .SelectMany(t => t.Rows.Cast<DataRow>())
                .Select(r => int.TryParse(r[ROW_ID].ToString(), out int id) ? id : 0)
                .DefaultIfEmpty(0).Max();

            foreach (DataTable table in source.Tables)
            {
                DataTable target = destination.Tables[table.TableName];
                if (target == null)
                {
                    target = table.Clone();
                    destination.Tables.Add(target);
                }

                foreach (DataColumn column in table.Columns)
                {
                    DataColumn targetColumn = target.Columns[column.ColumnName] ??
                        target.Columns.Add(column.ColumnName, column.DataType);
                    targetColumn.Caption = column.Caption;
                    foreach (DictionaryEntry property in column.ExtendedProperties)
                    {
                        targetColumn.ExtendedProperties[property.Key] = property.Value;
                    }
                }

                foreach (DataRow row in table.Rows)
                {
                    DataRow newRow = target.NewRow();
                    foreach (DataColumn column in table.Columns)
                    {
                        object value = row[column];
                        if ((column.ColumnName == ROW_ID || column.ColumnName == PARENTROW_ID) &&
                            int.TryParse(value.ToString(), out int id))
                        {
                            value = (id + offset).ToString();
                        }
                        newRow[column.ColumnName] = value;
                    }
                    target.Rows.Add(newRow);
                }
            }
        }
    }
}
