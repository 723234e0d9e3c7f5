using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MelvoVia.DataAccess;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Licensing;
using MelvoVia.Stubs;
using MelvoVia.Utilities;
using Xunit;

namespace MelvoVia.Tests
{
    /// <summary>
    /// Project files, settings, licence activation and version information. Files these write in
    /// the user's AppData are put back as they were.
    /// </summary>
    [Collection("MelvoVia AppData")]
    public class DataAccessFilesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid gives every test its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "MelvoVia.Tests", Guid.NewGuid().ToString("N"));

        public DataAccessFilesTests() => Directory.CreateDirectory(folder);

        /// <summary>
        /// The recursive delete also removes subfolders, such as the host folder made by the image
        /// download.
        /// </summary>
        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>Puts a file back as it was (or removes it) when disposed.</summary>
        private sealed class KeptFile : IDisposable
        {
            private readonly string path;
            private readonly byte[] content;
            /// <summary>
            /// Null content means the file did not exist; an existing empty file gives an empty
            /// array, not null, and is written back empty.
            /// </summary>
            public KeptFile(string path) { this.path = path; content = File.Exists(path) ? File.ReadAllBytes(path) : null; }
            /// <summary>
            /// File.Delete does nothing when the test never created the file.
            /// </summary>
            public void Dispose() { if (content == null) File.Delete(path); else File.WriteAllBytes(path, content); }
        }

        /// <summary>
        /// One entry per group of every template, e.g. a group "G" saved with ExportToOne holding
        /// an HRef tag "More" gives "G ExportToOne: More HRef", so equal strings mean those names
        /// and types came back from the file.
        /// </summary>
        private static string Describe(Project project) => string.Join("; ", project.GetTemplates().SelectMany(t => t.DataGroups).Select(g =>
            g.GroupName + " " + g.SaveDataMethod + ": " + string.Join(",", g.DataTags.Select(tag => tag.FieldName + " " + tag.DataCaptureType))));

        [Fact]
        public void ProjectFileKeepsTemplatesGroupsTagsAndActions()
        {
            using (new KeptFile(Locations.ProductSettingsFile))
            {
                var (project, products, _) = DataAccessTests.ListAndDetails(SaveDataMethod.ExportToOne);
                var more = new DataTag { FieldName = "More", DataCaptureType = DataCaptureType.HRef };
                // The new tag is appended to this group and the first action points at it, so the
                // round trip must restore a reference between objects, not only their values.
                products.DataTags.Add(more);
                var action = project.Template.TemplateActions[0];
                // The action editor names the action that opens a detail page Link.
                action.ActionType = ActionType.Link;
                action.Element = more;
                string file = Path.Combine(folder, "shop.scr.xml");

                ProjectAccess.Save(project, file);
                Project read = ProjectAccess.Read(file);

                Assert.Equal(Describe(project), Describe(read));
                Assert.Equal(2, read.GetTemplates().Count);
                TemplateAction readAction = read.Template.TemplateActions.Single();
                Assert.Equal(ActionType.DataCollecion, readAction.ActionType);
                // Assert.Same checks identity: ChildTemplate and Element must be the very objects
                // held in the read project's template and tag lists, not equal copies.
                Assert.Same(read.GetTemplates()[1], readAction.ChildTemplate);
                Assert.Same(read.Template.DataGroups[0].DataTags[1], readAction.Element);
                Assert.False(readAction.Element.IsCollectable);
            }

            string defaultFile = ProjectAccess.GetDefaultProjectFilename("https://www.shop.example/list?page=2");
            Assert.Equal(Path.Combine(Locations.DefaultProjectsFolder, "shop.example", "Project.scr.xml"), defaultFile);
            // A non-recursive Directory.Delete throws when the folder is missing or not empty, so
            // this also checks that the folder exists and is empty after the call.
            Directory.Delete(Path.GetDirectoryName(defaultFile));
        }

        [Fact]
        public void RecentProjectsKeepTheNewestTwelveOnceEachAndTheStartPageListsThem()
        {
            using (new KeptFile(Locations.ProductSettingsFile))
            using (new KeptFile(Locations.RecentProjectsPage))
            {
                string project = Path.Combine(folder, "shop.scr.xml");
                ProjectAccess.Save(DataAccessTests.ListAndDetails(SaveDataMethod.AddRows).Item1, project);
                using (var thumbnail = new Bitmap(4, 3))
                using (var png = new MemoryStream())
                {
                    thumbnail.Save(png, ImageFormat.Png);
                    ProjectAccess.SaveThumbnailImage(png.ToArray(), project);
                }
                string Other(int i) => Path.Combine(folder, i + ".scr.xml");
                for (int i = 1; i <= 12; i++)
                    AppSettingsAccess.AddRecentProject(Other(i));
                AppSettingsAccess.AddRecentProject(Other(5));
                AppSettingsAccess.AddRecentProject(project);

                // Trace: after 1 to 12 the list reads 12 down to 1; adding 5 again moves it to the
                // front instead of listing it twice; adding the project makes thirteen, so the
                // oldest, 1, is dropped.
                Assert.Equal(new[] { project, Other(5) }.Concat(new[] { 12, 11, 10, 9, 8, 7, 6, 4, 3, 2 }.Select(Other)),
                    AppSettingsAccess.Read().RecentProjects.Select(p => p.ProjectFile));
                string page = File.ReadAllText(StartupPageGenerator.GetRecentProjectsPage(TestServer.FreePort()));
                // The full path, shortened to 60 characters and HTML-encoded, must appear as the
                // entry's title attribute.
                Assert.Contains("title=\"" + WebUtility.HtmlEncode(PathHelper.ShortenPath(project, 60)) + "\"", page);
                Assert.Contains("> shop.example </p>", page);

                // A settings file that can't be read is not replaced by one with this project alone.
                File.WriteAllText(Locations.ProductSettingsFile, "<AppSettings");
                AppSettingsAccess.AddRecentProject(project);
                Assert.Equal("<AppSettings", File.ReadAllText(Locations.ProductSettingsFile));
            }
        }

        [Fact]
        public void DriverUpdateTakesTheDateOfTheFilesOwnEntryAndKeepsTheFileWhenTheDownloadFails()
        {
            // Each entry is a date, time and size followed by its link, so the date for a file is
            // the one just before its own link.
            const string listing = "<pre> 1/2/2020 10:00 AM 100 <A HREF=\"/drivers/a.exe\">a.exe</A><br> 3/14/2021 10:05 PM 200 <A HREF=\"/drivers/b.exe\">b.exe</A><br>" +
                " 3/15/2021 9:00 AM 300 <A HREF=\"/drivers/c.exe\">c.exe</A><br></pre>";
            // The handler maps a request path to content type and body: the listing, the bytes of
            // b.exe, or null for any other path.
            using (var server = new TestServer(path => ("text/html", path == "/drivers/" ? Encoding.UTF8.GetBytes(listing) : path == "/drivers/b.exe" ? new byte[] { 1, 2, 3 } : null)))
            {
                foreach (string name in new[] { "b.exe", "c.exe" })
                {
                    File.WriteAllBytes(Path.Combine(folder, name), new byte[] { 9, 9, 9 });
                    // Both local copies are dated 1 June 2020, older than the 2021 entries of b
                    // and c but newer than the 1/2/2020 entry of a, so taking a's date for b would
                    // skip the download.
                    File.SetLastWriteTimeUtc(Path.Combine(folder, name), new DateTime(2020, 6, 1));
                }
                Assert.True(FileDownloader.UpdateFile(server.BaseUrl + "drivers/b.exe", Path.Combine(folder, "b.exe"), 1).Result);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "b.exe")));
                // The server has no c.exe.
                Assert.False(FileDownloader.UpdateFile(server.BaseUrl + "drivers/c.exe", Path.Combine(folder, "c.exe"), 1).Result);
                Assert.Equal(new byte[] { 9, 9, 9 }, File.ReadAllBytes(Path.Combine(folder, "c.exe")));
            }
        }

        [Fact]
        public void ImageOfAFolderUrlOrWithAPathInItsQueryIsSavedInsideTheHostsFolder()
        {
            using (var server = new TestServer(path => ("image/png", new byte[] { 1, 2 })))
            {
                // The folder is the server's authority with ':' turned into '.', e.g. host:5000
                // gives host.5000.
                string host = Path.Combine(folder, new Uri(server.BaseUrl).Authority.Replace(':', '.'));
                // The bare server address ends in '/', so the page is stored as index.html and its
                // file: URI is returned.
                Assert.Equal(new Uri(Path.Combine(host, "index.html")).AbsoluteUri, FileDownloader.DownloadFile(server.BaseUrl, folder, ""));
                string url = server.BaseUrl + "thumb?src=/../../logo.png";
                Assert.Equal(url, FileDownloader.DownloadFile(url, folder, ""));
                // The only entry in the temp folder is the host folder, so the "/../../" in the
                // query placed nothing outside it.
                Assert.Equal(new[] { host }, Directory.GetFileSystemEntries(folder));
            }
        }

        [Fact]
        public void ProxiesAreHandedOutInTurn()
        {
            using (new KeptFile(Locations.ProxiesFile))
            {
                File.WriteAllLines(Locations.ProxiesFile, new[] { "proxy-a:8080", "proxy-b:8080", "proxy-c:8080" });
                // Four calls over three proxies: the fourth wraps round to the first.
                Assert.Equal(new[] { "proxy-a:8080", "proxy-b:8080", "proxy-c:8080", "proxy-a:8080" },
                    Enumerable.Range(0, 4).Select(_ => AppSettingsAccess.GetProxy()));
            }
        }

        [Fact]
        public void ActivationAtTheStandInIsRefusedWithItsMessageAndTheLicenseStaysUnpaid()
        {
            var server = new LicenseServer(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["LicenseServiceUrl"].Value);
            server.Start();
            try
            {
                var answers = new BlockingCollectionOf<(bool, string)>();
                // ActivateLicense reports through its callback; the test reads that answer with
                // Take.
                LicenseAccess.ActivateLicense("TEST-0001", (accepted, message) => answers.Add((accepted, message)));
                var (result, text) = answers.Take();
                Assert.False(result);
                Assert.Equal($"The licence code TEST-0001 is not valid for machine {new LicenseAccess().GetMachineCode()}.", text);
                Assert.False(new LicenseAccess().IsPaidLicense());
            }
            finally
            {
                // Stopped in finally so the listener releases its prefix even when an assertion
                // fails.
                server.Stop();
            }
        }

        [Fact]
        public void NextVersionIsTheLocalLatestVersionFileWhenNewerThanTheCurrent()
        {
            using (new KeptFile(Locations.UpdatesFolderInfoFile))
            {
                // 1.2.10 must count as newer than 1.2.9, which holds when the parts are compared
                // as numbers (10 > 9) but not as text, where "1.2.10" sorts first.
                File.WriteAllText(Locations.UpdatesFolderInfoFile,
                    "<LatestVersionInfo><LatestVersion>1.2.10</LatestVersion><DownloadUrl>https://shop.example/setup.exe</DownloadUrl></LatestVersionInfo>");
                var versions = new VersionManagement { TestUpgradeInfo = new UpgradeInfo { CurrentVersion = "1.2.9" } };
                Assert.Equal("https://shop.example/setup.exe", versions.GetNextVersionInfo()?.DownloadUrl);
                versions.TestUpgradeInfo.CurrentVersion = "1.2.10";
                // A current version equal to the latest gives null: only a newer one is offered.
                Assert.Null(versions.GetNextVersionInfo());
            }
        }
    }
}
