/*
 * Renders a DataTable as one HTML page string: a title from the encoded file name, a header row of
 * column names, then one table row per data row. Each cell's form is picked from the column's
 * capture type through Writer: link columns become anchors, image columns become img tags pointing
 * at a path relative to the output file, and all other columns become plain text. Every value
 * written is HTML-encoded with WebUtility.
 */
using System;
using System.Data;
using System.Net;
using System.Text;

namespace MelvoVia.DataAccess
{
    class HtmlWriter
    {
        public static string ConvertToHtmlFile(DataTable targetTable, string dataFileName)
        {
            if (targetTable == null)
            {
                // Checked before any markup is built, so a null table yields no partial output.
                throw new ArgumentNullException("targetTable");
            }

            var builder = new StringBuilder();
            builder.Append("<html xmlns='http://www.w3.org/1999/xhtml'>");
            builder.Append("<head>");
            builder.Append("<title>");
            builder.Append(WebUtility.HtmlEncode(dataFileName));
            builder.Append("</title>");
            builder.Append("</head>");
            builder.Append("<body>");
            builder.Append("<table border='1px' cellpadding='5' cellspacing='0' ");
            builder.Append("style='border: solid 1px Silver; font-size: x-small;'>");
            builder.Append("<tr align='left' valign='top'>");
            foreach (DataColumn c in targetTable.Columns)
            {
                builder.Append("<td align='left' valign='top'>");
                builder.Append(WebUtility.HtmlEncode(c.ColumnName));
                builder.Append("</td>");
            }

            builder.Append("</tr>");

            foreach (DataRow row in targetTable.Rows)
            {
                builder.Append("<tr align='left' valign='top'>");
                foreach (DataColumn c in targetTable.Columns)
                {
                    builder.Append("<td align='left' valign='top'>");

                    // The link check runs first, so a column is only tested for an image type when
                    // it is not a link column.
                    if (Writer.IsHRef(c))
                    {
                        // The same cell value is used both as the link target and as the visible
                        // link text.
                        builder.Append("<a href=\"" + WebUtility.HtmlEncode(row[c.ColumnName].ToString()) + "\" >" + WebUtility.HtmlEncode(row[c.ColumnName].ToString()) + "</a>");
                    }
                    else if (Writer.IsImage(c))
                    {
                        // An empty cell writes nothing between the td tags, so no broken img tag
                        // is emitted.
                        var s = row[c].ToString();
                        if (!string.IsNullOrEmpty(s))
                        {
                            // Both dataFileName and the cell value must be absolute paths or URIs,
                            // as the Uri constructor rejects relative strings; for example
                            // "C:\out\data.html" and "C:\out\img\a.png" give the relative path
                            // "img/a.png".
                            var outputFileUri = new Uri(dataFileName);
                            var picUri = new Uri(s);
                            var relativeUri = outputFileUri.MakeRelativeUri(picUri);
                            builder.Append("<img src=\"" + WebUtility.HtmlEncode(relativeUri.ToString()) + "\" alt = \"Picture\"></img>");
                        }
                    }
                    else
                    {
                        // A database null reads back as DBNull, whose text is empty, so such cells
                        // come out blank.
                        builder.Append(row[c.ColumnName] != null ? WebUtility.HtmlEncode(row[c.ColumnName].ToString()) : "");
                    }


                    builder.Append("</td>");
                }

                builder.Append("</tr>");
            }

            builder.Append("</table>");
            builder.Append("</body>");
            builder.Append("</html>");
            return builder.ToString();
        }


    }
}
