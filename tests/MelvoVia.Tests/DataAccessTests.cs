/*
 * Builds projects with a list template and a detail template, feeds rows into a
 * MemoryDataCollector page by page as the crawler would, and checks what DataSaver,
 * OutputDataConverter, the writers, the licence trial and a collector plug-in make of them. Most
 * tests go through ListAndDetails, then Fill or PenAndInk, then Save with a file name whose
 * extension picks the format. The saved file is then read back into the "columns / rows" text
 * built by Text and compared. Child rows name their parent by the Id of a row added on an earlier
 * page, and the helpers add the parent page before its children. DataAccessRuleTests check smaller
 * helpers on DataSets and values of their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using MelvoVia.DataAccess;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.CollectedData;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Licensing;
using MelvoVia.Utilities;
using Xunit;
using DataRow = MelvoVia.DataModel.DocumentTree.DataRow;

namespace MelvoVia.Tests
{
    /// <summary>
    /// Collected data as the program joins it: a MemoryDataCollector filled through SetProject and
    /// Add as the crawler fills it, then DataSaver.Save. The collector's lists are static and the
    /// trial is recorded in the user's Licensing folder, so these tests run one at a time.
    /// </summary>
    [Collection("MelvoVia AppData")]
    public class DataAccessTests : IDisposable
    {
        /// <summary>
        /// A separate folder per test instance: xUnit creates one instance per test, so the files
        /// one test saves never meet another's, and Dispose removes the folder with everything in
        /// it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "MelvoVia.Tests", Guid.NewGuid().ToString("N"));

        /// <summary>Where LicenseAccess records the first use of the trial.</summary>
        internal static string TrialFile => Locations.LicenseFile.Replace("license.txt", "trial.txt");

        public DataAccessTests()
        {
            Directory.CreateDirectory(folder);
            // Each test runs under a fresh trial: the next licence check records the first use again.
            File.Delete(TrialFile);
        }

        public void Dispose()
        {
            // Deleted again so the trial this test recorded does not carry over; File.Delete does
            // nothing when the file is absent, so this also holds for tests that never checked the
            // licence.
            File.Delete(TrialFile);
            // Recursive, since saves add further files such as data_1.csv and the data_files image
            // folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A list page (group "Group 1", tag Name) whose action opens a detail page (group "Group 1",
        /// tag Field) with the given rules.
        /// </summary>
        internal static (Project, DataGroup, DataGroup) ListAndDetails(SaveDataMethod method, AddColumnMethod columns = AddColumnMethod.Default)
        {
            var project = new Project { StartUrl = "http://shop.example/list" };
            var products = project.Template.DataGroups[0];
            products.DataTags.Add(new DataTag { FieldName = "Name" });
            var detail = new Template();
            detail.AddDefaultGroup();
            var details = detail.DataGroups[0];
            details.SaveDataMethod = method;
            details.AddColumnMethod = columns;
            // Under AllUniqueValues this separator joins several child values in one cell: red and
            // blue become "red;blue".
            details.DataSeparator = ";";
            details.DataTags.Add(new DataTag { FieldName = "Field" });
            // Attaching detail through an action of the list template is what nests the details
            // group under the products group.
            project.Template.TemplateActions.Add(new TemplateAction { ActionType = ActionType.DataCollecion, ChildTemplate = detail });
            // Init runs once the template tree is complete; the nested test calls it again after
            // adding a third template.
            project.Init();
            return (project, products, details);
        }

        /// <summary>A row as the crawler's Selector builds it: one item per tag of the group.</summary>
        private static DataRow Row(DataGroup group, Guid? parent, params string[] values) => new DataRow
        {
            DataGroupId = group.Id,
            ParentDataRowId = parent,
            DataItems = group.DataTags.Select((tag, i) => new DataItem
            {
                DataTagId = tag.Id, FieldName = tag.FieldName, DataCaptureType = tag.DataCaptureType, Data = values[i]
            }).ToList()
        };

        private static MemoryDataCollector Fill(Project project, params List<DataRow>[] pages)
        {
            var collector = new MemoryDataCollector();
            // SetProject comes before any Add, so the collector is given the project and its
            // groups first.
            collector.SetProject(project);
            foreach (var rows in pages)
                collector.Add(rows, new Uri(project.StartUrl), "session=1");
            // Waited on before returning, because the tests save, count or check the image request
            // right afterwards.
            collector.WaitToFinish();
            return collector;
        }

        /// <summary>Two products added from the list page, then the details of each from its own page.</summary>
        private static MemoryDataCollector PenAndInk(Project project, DataGroup products, DataGroup details)
        {
            // The detail rows take their parent from these Ids: pen gets red and blue, ink gets
            // black, which the saved tables show as parent numbers 1 and 2.
            DataRow pen = Row(products, null, "Pen"), ink = Row(products, null, "Ink");
            return Fill(project, new List<DataRow> { pen, ink },
                new List<DataRow> { Row(details, pen.Id, "red"), Row(details, pen.Id, "blue") },
                new List<DataRow> { Row(details, ink.Id, "black") });
        }

        /// <summary>Sets the data file on the output settings, as the auto mode does, and saves.</summary>
        private string Save(DataCollector collector, string name)
        {
            string file = Path.Combine(folder, name);
            // DataSaver.Save writes to this DataFile; its extension chooses the format, and any
            // further table goes beside it as data_1 with the same extension.
            collector.GetOutputContext().OutputSettings.DataFile = file;
            DataSaver.Save(collector);
            return file;
        }

        /// <summary>
        /// Flattens a table for comparison: column names joined by "|", then each row's values the
        /// same way, all joined by " / ", e.g. "Row Id|Name / 1|Pen / 2|Ink". DBNull and empty
        /// strings both print as nothing.
        /// </summary>
        internal static string Text(DataTable table) =>
            string.Join(" / ", new[] { string.Join("|", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) }
                .Concat(table.Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray))));

        /// <summary>
        /// Lets DataSet infer the tables from the XML and prints each as its name, ": " and Text,
        /// one table per line.
        /// </summary>
        private static string ReadXml(string file)
        {
            var dataSet = new DataSet();
            dataSet.ReadXml(file);
            return string.Join("\n", dataSet.Tables.Cast<DataTable>().Select(t => t.TableName + ": " + Text(t)));
        }

        /// <summary>
        /// Brings a saved CSV to Text's form: reads it as Encoding.Unicode, drops the final
        /// newline, removes the quotes, and turns tabs into "|" and line ends into " / ".
        /// </summary>
        private static string ReadCsv(string file) =>
            File.ReadAllText(file, Encoding.Unicode).TrimEnd('\n').Replace("\"", "").Replace('\t', '|').Replace("\n", " / ");

        /// <summary>
        /// Row Id numbers the list rows from 1 and ParentRow Id repeats that number, so red and
        /// blue belong to Pen (1) and black to Ink (2).
        /// </summary>
        private const string ExportedTables = "Table 1: Row Id|Name / 1|Pen / 2|Ink\nTable 2: ParentRow Id|Field / 1|red / 1|blue / 2|black";

        [Fact]
        public void SavesCsvXlsxSqlXmlAndHtmlThatReadBack()
        {
            var (project, products, details) = ListAndDetails(SaveDataMethod.ExportToOne);
            var collector = PenAndInk(project, products, details);

            // The CSV holds only the first table; the details table goes to data_1.csv beside it.
            string csv = Save(collector, "data.csv");
            // Checks the two bytes that open the file, then the text read as Encoding.Unicode:
            // every field quoted, tab-separated, each line ending in a bare newline.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(csv).Take(2));
            Assert.Equal("\"Row Id\"\t\"Name\"\n\"1\"\t\"Pen\"\n\"2\"\t\"Ink\"\n", File.ReadAllText(csv, Encoding.Unicode));
            Assert.Equal("ParentRow Id|Field / 1|red / 1|blue / 2|black", ReadCsv(Path.Combine(folder, "data_1.csv")));

            // The workbook has one sheet per table, named as the tables are, so it reads back to
            // the same text as the XML.
            using (var book = new XLWorkbook(Save(collector, "data.xlsx")))
                Assert.Equal(ExportedTables, string.Join("\n", book.Worksheets.Select(sheet => sheet.Name + ": " +
                    string.Join(" / ", sheet.RowsUsed().Select(r => string.Join("|", r.CellsUsed().Select(c => c.GetString())))))));

            // One insert per row, every value quoted as text, table and column names written as
            // they are, spaces included.
            Assert.Equal("insert into Table 1 (Row Id,Name)\nvalues ('1','Pen')\ninsert into Table 1 (Row Id,Name)\nvalues ('2','Ink')\n" +
                "insert into Table 2 (ParentRow Id,Field)\nvalues ('1','red')\ninsert into Table 2 (ParentRow Id,Field)\nvalues ('1','blue')\n" +
                "insert into Table 2 (ParentRow Id,Field)\nvalues ('2','black')\n", File.ReadAllText(Save(collector, "data.sql"), Encoding.Unicode));

            Assert.Equal(ExportedTables, ReadXml(Save(collector, "data.xml")));

            // HTML splits the tables the same way: Ink is in data.html and its detail black in
            // data_1.html.
            Assert.Contains("<td align='left' valign='top'>Ink</td>", File.ReadAllText(Save(collector, "data.html"), Encoding.Unicode));
            Assert.Contains("<td align='left' valign='top'>black</td>", File.ReadAllText(Path.Combine(folder, "data_1.html"), Encoding.Unicode));
        }

        [Theory]
        [InlineData(0, 10)]
        [InlineData(45, 0)]
        public void TrialKeepsTenRowsATableAndNoneOnceOver(int daysUsed, int rowsKept)
        {
            // Without a file, the constructor having deleted it, the trial starts now; otherwise
            // its first use is written daysUsed days back in round-trip format.
            if (daysUsed > 0)
                File.WriteAllText(TrialFile, DateTime.UtcNow.AddDays(-daysUsed).ToString("o", CultureInfo.InvariantCulture));
            var license = new LicenseAccess();
            Assert.False(license.IsPaidLicense());
            // RemainingDays does not drop below zero; with 0 days used it equals TrialDays.
            Assert.Equal(Math.Max(0, LicenseAccess.TrialDays - daysUsed), license.RemainingDays());

            var (project, products, _) = ListAndDetails(SaveDataMethod.AddRows);
            // Twelve rows, more than the trial keeps in a table.
            var collector = Fill(project, Enumerable.Range(1, 12).Select(i => Row(products, null, "Item " + i)).ToList());
            // Line count is the header plus the kept rows: 11 for a fresh trial, 1 once the trial
            // is over.
            Assert.Equal(1 + rowsKept, File.ReadAllLines(Save(collector, "data.csv"), Encoding.Unicode).Length);
        }

        [Fact]
        public void AppendSavesThePreviousRunsRowsWithTheNewOnes()
        {
            var (project, products, details) = ListAndDetails(SaveDataMethod.ExportToOne);
            // Set on the project, so the second Fill, which is given the same project, saves with
            // Append too.
            project.OutputSettings.Append = true;
            Save(PenAndInk(project, products, details), "data.csv");

            DataRow cap = Row(products, null, "Cap");
            // Saved under the same name: Cap is numbered 3, after the two rows already in the
            // file, and its child green gets parent 3.
            Save(Fill(project, new List<DataRow> { cap }, new List<DataRow> { Row(details, cap.Id, "green") }), "data.csv");

            Assert.Equal("Row Id|Name / 1|Pen / 2|Ink / 3|Cap", ReadCsv(Path.Combine(folder, "data.csv")));
            Assert.Equal("ParentRow Id|Field / 1|red / 1|blue / 2|black / 3|green", ReadCsv(Path.Combine(folder, "data_1.csv")));
        }

        [Fact]
        public void ImageIsDownloadedWithThePageCookieAndSavedAsNumberedCopy()
        {
            // The server returns these bytes for every path, so the saved copy must equal them
            // byte for byte.
            byte[] image = { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
            using (var server = new TestServer(path => ("image/png", image)))
            {
                var project = new Project { StartUrl = server.BaseUrl };
                var products = project.Template.DataGroups[0];
                products.DataTags.Add(new DataTag { FieldName = "Picture", DataCaptureType = DataCaptureType.Image });
                // ImageLocation.Data, the default, puts the copies in <data file>_files.
                project.OutputSettings.KeepOriginalImageNames = false;

                // The tag's value is the image URL; the download has to send the cookie given to
                // Add, checked next.
                var collector = Fill(project, new List<DataRow> { Row(products, null, server.BaseUrl + "img/" + Guid.NewGuid() + ".png") });
                Assert.Equal("session=1", server.LastCookie);

                string dataFile = Save(collector, "data.xml");
                // Single fails unless exactly one file was written anywhere below data_files.
                string copy = Directory.GetFiles(Path.Combine(folder, "data_files"), "*", SearchOption.AllDirectories).Single();
                // The URL's random file name is not kept, so the copy gets the numbered name.
                Assert.Equal("DTB00001.png", Path.GetFileName(copy));
                Assert.Equal(image, File.ReadAllBytes(copy));
                // The saved Picture cell holds the copy's file URI in place of the original URL.
                Assert.Equal("Table 1: Picture / " + new Uri(copy).AbsoluteUri, ReadXml(dataFile));
            }
        }

        [Theory]
        [InlineData(SaveDataMethod.AddRows, AddColumnMethod.Default, "Table 1: Name|Field / Pen|red / Pen|blue / Ink|black")]
        [InlineData(SaveDataMethod.SingleRow, AddColumnMethod.AllUniqueValues, "Table 1: Name|Field / Pen|red;blue / Ink|black")]
        [InlineData(SaveDataMethod.SingleRow, AddColumnMethod.RenameAll, "Table 1: Name|Field_01|Field_02 / Pen|red|blue / Ink|black|")]
        [InlineData(SaveDataMethod.SingleRow, AddColumnMethod.None, "Table 1: Name / Pen / Ink")]
        [InlineData(SaveDataMethod.ExportToOne, AddColumnMethod.Default, ExportedTables)]
        public void ChildRowsFollowTheirGroupsSaveAndColumnRules(SaveDataMethod method, AddColumnMethod columns, string expected)
        {
            // The same Pen/Ink data in every case: AddRows repeats the parent on each child row,
            // AllUniqueValues joins the values with ";", RenameAll numbers extra columns and
            // leaves Ink's second one empty, None drops the child columns, ExportToOne keeps two
            // tables.
            var (project, products, details) = ListAndDetails(method, columns);
            Assert.Equal(expected, ReadXml(Save(PenAndInk(project, products, details), "data.xml")));
        }

        [Fact]
        public void NestedRowsKeepTheirTableRowsWithOnlyChildRowsKeepThemAndProgressStaysWithin100()
        {
            var (project, products, details) = ListAndDetails(SaveDataMethod.ExportToOne);
            // Parts are collected below the details, and crossed into them.
            var partsTemplate = new Template();
            partsTemplate.AddDefaultGroup();
            var parts = partsTemplate.DataGroups[0];
            parts.DataTags.Add(new DataTag { FieldName = "Part" });
            // The parts template hangs under the detail template's action, one level below
            // details.
            project.Template.TemplateActions[0].ChildTemplate.TemplateActions.Add(new TemplateAction { ActionType = ActionType.DataCollecion, ChildTemplate = partsTemplate });
            // Run again because a template was added after ListAndDetails had initialised the
            // project.
            project.Init();
            DataRow pen = Row(products, null, "Pen"), red = Row(details, pen.Id, "red");
            // Only red has a part, so blue's Part cell comes out empty.
            var collector = Fill(project, new List<DataRow> { pen }, new List<DataRow> { red, Row(details, pen.Id, "blue") }, new List<DataRow> { Row(parts, red.Id, "r1") });
            var progress = new List<int>();
            // The converter is used directly, without DataSaver, so its ProgressChanged values can
            // be collected.
            var converter = new OutputDataConverter();
            converter.ProgressChanged += progress.Add;
            // Parts become a Part column of Table 2 instead of a table of their own.
            Assert.Equal(new[] { "Table 1: Row Id|Name / 1|Pen", "Table 2: ParentRow Id|Field|Part / 1|red|r1 / 1|blue|" },
                converter.Convert(collector).Tables.Cast<DataTable>().Select(t => t.TableName + ": " + Text(t)));
            Assert.All(progress, p => Assert.InRange(p, 0, 100));

            // A list page that only links to the details: its rows have no items of their own.
            (project, products, details) = ListAndDetails(SaveDataMethod.ExportToOne);
            // Helper values are not saved, so Table 1 keeps only Row Id, yet its rows still number
            // the parents of the detail rows.
            products.DataTags[0].DataCaptureType = DataCaptureType.Helper;
            Assert.Equal("Table 1: Row Id / 1 / 2\nTable 2: ParentRow Id|Field / 1|red / 1|blue / 2|black",
                ReadXml(Save(PenAndInk(project, products, details), "data.xml")));
        }

        [Fact]
        public void CollectorTakesMoreRowsAtOnceAfterWaitToFinish()
        {
            var (project, products, _) = ListAndDetails(SaveDataMethod.AddRows);
            var collector = Fill(project, new List<DataRow> { Row(products, null, "Pen") });
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Two more pages after the first WaitToFinish, with an empty cookie.
            collector.Add(new List<DataRow> { Row(products, null, "Ink") }, new Uri(project.StartUrl), "");
            collector.Add(new List<DataRow> { Row(products, null, "Cap") }, new Uri(project.StartUrl), "");
            collector.WaitToFinish();
            // The second wait must return within 30 seconds.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 30);
            // TotalRows counts the row added before the first wait and the two added after it.
            Assert.Equal(3, collector.TotalRows());
        }

        [Fact]
        public void WritersShowLinkTextWriteNullsAsNullAndQuoteFieldsHoldingTheSeparator()
        {
            var dataSet = new DataSet();
            var table = dataSet.Tables.Add("Table 1");
            // Marks the column as a link through the ExtendedProperties key the writers read; the
            // HTML writer turns its value into an anchor showing the URL.
            table.Columns.Add("Link").ExtendedProperties["DataCaptureType"] = DataCaptureType.Link;
            table.Columns.Add("Price");
            // Price is DBNull, which the SQL writer writes as an unquoted NULL.
            table.Rows.Add("http://shop.example/pen", DBNull.Value);
            foreach (string name in new[] { "data.html", "data.sql" })
                new DataSaver(dataSet, new OutputSettings { DataFile = Path.Combine(folder, name) }, folder).Save();

            Assert.Contains("<a href=\"http://shop.example/pen\" >http://shop.example/pen</a>", File.ReadAllText(Path.Combine(folder, "data.html"), Encoding.Unicode));
            Assert.Equal("insert into Table 1 (Link,Price)\nvalues ('http://shop.example/pen',NULL)\n", File.ReadAllText(Path.Combine(folder, "data.sql"), Encoding.Unicode));
            // A value holding the separator is quoted and the other field is not; with these
            // arguments no header line is written.
            table.Rows[0]["Price"] = "1;50";
            Assert.Equal("http://shop.example/pen;\"1;50\"\n", CsvWriter.WriteToString(table, false, false, ";"));
        }

        [Fact]
        public void PluginNamedByTheProjectGetsTheCollectableRowsInstead()
        {
            // The plug-in path is this test assembly, where CollectorPlugin implements the
            // interface.
            var project = new Project { StartUrl = "http://shop.example/list", DataCollectorPlugin = typeof(CollectorPlugin).Assembly.Location };
            var products = project.Template.DataGroups[0];
            products.DataTags.Add(new DataTag { FieldName = "Name" });
            // Hint is a Helper tag, left out of the values the plug-in receives.
            products.DataTags.Add(new DataTag { FieldName = "Hint", DataCaptureType = DataCaptureType.Helper });
            // Received is static, so it is emptied before the rows arrive.
            CollectorPlugin.Received.Clear();

            var collector = Fill(project, new List<DataRow> { Row(products, null, "Pen", "tooltip") });

            Assert.Equal(new[] { "Open", "Group 1: Name=Pen", "Close" }, CollectorPlugin.Received);
            // Rows handed to the plug-in are not kept by the collector.
            Assert.Equal(0, collector.TotalRows());
        }
    }

    /// <summary>
    /// Tests that fill the static MemoryDataCollector or touch the user's MelvoVia AppData run in this
    /// collection, apart from every other test.
    /// </summary>
    [CollectionDefinition("MelvoVia AppData", DisableParallelization = true)]
    public class MelvoViaAppDataCollection { }

    /// <summary>The interface DataCollectorPlugin looks for by name in the plug-in assembly.</summary>
    public interface ICollectorPlugin
    {
        void Open();
        void Close();
        /// <summary>
        /// Called per row with field name/value pairs, the group's name as the table, and the row's
        /// own and parent ids.
        /// </summary>
        void Add(Dictionary<string, string> values, string table, Guid rowId, Guid? parentRowId);
    }

    public class CollectorPlugin : ICollectorPlugin
    {
        /// <summary>
        /// Static, as the test never holds the plug-in instance; the plug-in test clears it first.
        /// </summary>
        public static readonly List<string> Received = new List<string>();
        public void Open() => Received.Add("Open");
        public void Close() => Received.Add("Close");
        /// <summary>
        /// Records one line per row, e.g. "Group 1: Name=Pen".
        /// </summary>
        public void Add(Dictionary<string, string> values, string table, Guid rowId, Guid? parentRowId) =>
            Received.Add(table + ": " + string.Join("|", values.Select(v => v.Key + "=" + v.Value)));
    }

    public class DataAccessRuleTests
    {
        [Fact]
        public void AppendKeepsImageColumnsOfTheSnapshotReadFromXmlRecognised()
        {
            // A one-table set whose Picture column is marked as an image and holds one value.
            DataSet Set(string value)
            {
                var set = new DataSet();
                set.Tables.Add("Table 1").Columns.Add("Picture").ExtendedProperties["DataCaptureType"] = DataCaptureType.Image;
                set.Tables[0].Rows.Add(value);
                return set;
            }
            var writer = new StringWriter();
            // Written with its schema and read back, as an earlier run's snapshot would be.
            Set("file:///old.png").WriteXml(writer, XmlWriteMode.WriteSchema);
            var snapshot = new DataSet();
            snapshot.ReadXml(new StringReader(writer.ToString()), XmlReadMode.ReadSchema);

            // Append adds the new set's row after the snapshot's row.
            DataTableHelper.Append(snapshot, Set("file:///new.png"));

            // The image mark must still be recognised on the snapshot's column after the round
            // trip and the append.
            Assert.True(Writer.IsImage(snapshot.Tables[0].Columns["Picture"]));
            Assert.Equal("Picture / file:///old.png / file:///new.png", DataAccessTests.Text(snapshot.Tables[0]));
        }

        [Fact]
        public void ShortenPathKeepsRootLastFoldersAndFileWithinTheLength()
        {
            const string path = "/home/user/.config/MelvoVia/Projects/Default Domain Projects/shop.example/Project.scr.xml";
            // The result has "/.../" (5), Projects/ (9), Default Domain Projects/ (24),
            // shop.example/ (13) and Project.scr.xml (15), exactly 66 characters; MelvoVia/ would
            // add 9 more.
            Assert.Equal("/.../Projects/Default Domain Projects/shop.example/Project.scr.xml", PathHelper.ShortenPath(path, 66));
            // At 40 only shop.example/ fits before the file name: 33 characters, where the next
            // folder would make 57.
            Assert.Equal("/.../shop.example/Project.scr.xml", PathHelper.ShortenPath(path, 40));
            // A path already within the length comes back unchanged.
            Assert.Equal(path, PathHelper.ShortenPath(path, path.Length));
            Assert.Null(PathHelper.ShortenPath(null, 60));
        }

        [Fact]
        public void ClearingTheSettingsDatabaseWithoutAConnectionStringFails()
        {
            // A fresh AppSettingsContext has no connection string here; any exception type
            // satisfies the test.
            Assert.ThrowsAny<Exception>(() => new MelvoVia.DataAccess.DbContexts.AppSettingsContext().Clear());
        }

        [Fact]
        public void CollectedValuesComeBackExactlyFromTheirCompressedForm()
        {
            // Empty text and text with non-ASCII characters, CR LF, tab and quotes must come back
            // from Data exactly as set.
            foreach (string text in new[] { "", "Grüße, 東京 – €5\r\n\t\"x\"" })
                Assert.Equal(text, new OutputItem { Data = text }.Data);
        }
    }
}
