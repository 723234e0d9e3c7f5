/*
 * Writes a DataTable as delimited text: an optional caption row, then one line per row, using a
 * separator the caller chooses. Write targets a file and WriteToString a string, and both go
 * through WriteToStream.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace MelvoVia.DataAccess
{
  public class CsvWriter
  {
    public static void Write(DataTable table, string destination, Encoding encoding, bool header, bool quoteall, string separator)
    {
      // Any existing file is overwritten, since append is false.
      using (var writer = new StreamWriter(destination, false, encoding))
      {
        CsvWriter.WriteToStream(writer, table, header, quoteall, separator);
      }
    }

    public static string WriteToString(DataTable table, bool header, bool quoteall, string separator)
    {
      var writer = new StringWriter();
      CsvWriter.WriteToStream(writer, table, header, quoteall, separator);
      return writer.ToString();
    }

    public static void WriteToStream(TextWriter stream, DataTable table, bool header, bool quoteall, string separator)
    {
      if (true == header)
      {
        // Every line ends with a bare LF, and a table with no columns writes nothing, not even
        // empty lines.
        for (int i = 0; i < table.Columns.Count; i++)
        {
          WriteItem(stream, table.Columns[i].Caption, quoteall, separator);

          if (i < table.Columns.Count - 1)
          {
            stream.Write(separator);
          }
          else
          {
            stream.Write('\n');
          }
        }
      }

      foreach (DataRow row in table.Rows)
      {
        for (int i = 0; i < table.Columns.Count; i++)
        {
          // Values are read by position, matching the caption order written above.
          WriteItem(stream, row[i], quoteall, separator);

          if (i < table.Columns.Count - 1)
          {
            stream.Write(separator);
          }
          else
          {
            stream.Write('\n');
          }
        }
      }
    }

    private static void WriteItem(TextWriter stream, object item, bool quoteall, string separator)
    {
      // A null item writes nothing, leaving an empty field between separators. DBNull writes its
      // empty ToString text, which is quoted when quoteall is set.
      if (null == item)
      {
        return;
      }

      string s = item.ToString();

      // Fields are quoted when quoteall is set or they contain a quote, comma, CR, LF or the
      // separator. Inner quotes are doubled, so a"b becomes "a""b".
      if (quoteall || s.IndexOfAny(("\",\n\r" + separator).ToCharArray()) > -1)
      {
        stream.Write("\""+ s.Replace("\"", "\"\"") +"\"");
      }
      else
      {
        stream.Write(s);
      }
    }

  }
}
