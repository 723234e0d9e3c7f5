/*
 * Exports a DataSet to a workbook file with ClosedXML, one worksheet per table. Row 1 holds the
 * column captions and the data starts at row 2, with every value written as text.
 */
using System.Collections.Generic;
using System.Data;
using ClosedXML.Excel;

namespace MelvoVia.DataAccess
{
    /// <summary>
    /// Writes each table to its own worksheet, named after the table, under a header row.
    /// </summary>
    public static class ExcelWriter
    {
        public static void Write(DataSet dataSet, string fileName)
        {
            using (var workbook = new XLWorkbook())
            {
                var names = new HashSet<string>();
                foreach (DataTable table in dataSet.Tables)
                {
                    // Worksheet names are at most 31 characters and unique.
                    string name = table.TableName.Length > 31 ? table.TableName.Substring(0, 31) : table.TableName;
                    // A clash adds " 2", " 3"…, trimming the name so it stays within 31
                    // characters; a second "Data" becomes "Data 2", and a 40-character name
                    // becomes its first 29 characters plus " 2".
                    for (int i = 2; !names.Add(name); i++)
                    {
                        string suffix = " " + i;
                        name = (table.TableName.Length + suffix.Length > 31 ? table.TableName.Substring(0, 31 - suffix.Length) : table.TableName) + suffix;
                    }

                    var sheet = workbook.Worksheets.Add(name);
                    for (int c = 0; c < table.Columns.Count; c++)
                    {
                        sheet.Cell(1, c + 1).Value = table.Columns[c].Caption;
                    }
                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        for (int c = 0; c < table.Columns.Count; c++)
                        {
                            // ToString makes every cell a string, so numbers and dates land as
                            // text and DBNull becomes an empty cell.
                            sheet.Cell(r + 2, c + 1).Value = table.Rows[r][c].ToString();
                        }
                    }
                }
                workbook.SaveAs(fileName);
            }
        }
    }
}
