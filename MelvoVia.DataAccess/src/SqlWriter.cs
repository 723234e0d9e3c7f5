/*
 * Turns DataTable rows into SQL INSERT statements, one per row, using column captions as the
 * column list and quoting each value as a string literal. The DataSet overload writes every table
 * into one file, each under its own TableName. The other entry points handle a single table.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace MelvoVia.DataAccess
{
  public class SqlWriter
  {
    public static void Write(DataSet dataSet, string destination, Encoding encoding)
    {
      using (var writer = new StreamWriter(destination, false, encoding))
      {
        foreach(DataTable table in dataSet.Tables)
          SqlWriter.WriteToStream(writer, table, table.TableName);
      }
    }
    public static void Write(DataTable table, string destination, Encoding encoding)
    {
      using (var writer = new StreamWriter(destination, false, encoding))
      {
        SqlWriter.WriteToStream(writer, table, table.TableName);
      }
    }

    public static string WriteToString(DataTable table, string tableName)
    {
      var writer = new StringWriter();
      SqlWriter.WriteToStream(writer, table, tableName);
      return writer.ToString();
    }

    public static void WriteToStream(TextWriter stream, DataTable table, string tableName)
    {
      // A table with no rows produces no output.
      foreach (DataRow row in table.Rows)
      {
        stream.Write("insert into " + tableName + " (");
        for (int i = 0; i < table.Columns.Count; i++)
        {
          // Captions are left bare unless they contain a double quote, comma, CR or LF, in which
          // case they are wrapped in single quotes.
          WriteItem(stream, table.Columns[i].Caption,false);
          if (i < table.Columns.Count - 1)
          {
            stream.Write(",");
          }
        }

        stream.Write(")\nvalues (");
        for (int i = 0; i < table.Columns.Count; i++)
        {
          // Every value is quoted, numbers included, and single quotes are doubled, so O'Brien
          // becomes 'O''Brien'.
          WriteItem(stream, row[i], true);

          if (i < table.Columns.Count - 1)
          {
            stream.Write(",");
          }
        }
        stream.Write(")\n");

      }
    }

    private static void WriteItem(TextWriter stream, object item, bool quoteall)
    {
      // Nulls and database nulls are written as NULL.
      if (null == item || item is DBNull)
      {
        stream.Write("NULL");
        return;
      }

      string s = item.ToString();

      if (quoteall || s.IndexOfAny("\",\n\r".ToCharArray()) > -1)
      {
        stream.Write("'" + s.Replace("'", "''") + "'");
      }
      else
      {
        stream.Write(s);
      }
    }
  }
}
