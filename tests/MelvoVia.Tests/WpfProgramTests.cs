using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CommandLine;
using MelvoVia.DataAccess;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.HttpServer;
using MelvoVia.WebAccess;
using MelvoVia.Wpf;
using MelvoVia.Wpf.Forms;
using MelvoVia.Wpf.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelvoVia.Tests
{
    /// <summary>
    /// The program's two modes: the unattended crawl (-c) and the menu the browser extension shows;
    /// the editors' page click listener.
    /// The crawl fills the static MemoryDataCollector, hence the collection.
    /// </summary>
    [Collection("MelvoVia AppData")]
    public class WpfProgramTests
    {
        [Fact]
        public void AutoModeCommandLineCrawlsTheProjectHeadlessAndWritesItsDataFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "MelvoVia auto " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var projectFile = Path.Combine(folder, "fruit.scr.xml");
            using (var server = TestServer.Html(p => "<html><body><ul><li>apple</li><li>fig</li><li>banana</li></ul></body></html>"))
            {
                var template = new Template { AsyncScriptDelay = 0 };
                var group = new DataGroup { Template = template, IsList = true };
                group.DataTags.Add(new DataTag(PathElement.ParseXcPath("/html/body/ul/li[1]")) { FieldName = "Name" });
                template.DataGroups.Add(group);
                ProjectAccess.Save(new Project { StartUrl = server.BaseUrl, Template = template }, projectFile);

                // The command line a scheduled run gets (ProjectEditorViewModel.SchedulerCommandArguments).
                var args = new[] { "-c", "-i", projectFile, "-b", "Chrome", "-h", "-w", "10,20,800,600" };
                var options = ((Parsed<ProgramOptions>)Parser.Default.ParseArguments<ProgramOptions>(args)).Value;
                Assert.Equal(new object[] { true, projectFile, "Chrome", true, false, "10,20,800,600" },
                    new object[] { options.Collect, options.ProjectFile, options.Browser, options.HeadlessMode, options.DisableImages, options.BrowserWindowSize });

                // The program's main thread: Main returns once the executor's exit handler ended its loop.
                int exitCode = -1;
                var main = new Thread(() => exitCode = Program.Main(args));
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                Assert.True(main.Join(TimeSpan.FromMinutes(3)), "auto mode did not exit");
                Assert.Equal(0, exitCode);
            }
            // No data file is set in the project, so the data goes beside it, named after it.
            Assert.Equal(new[] { "\"Name\"", "\"apple\"", "\"fig\"", "\"banana\"" }, File.ReadAllLines(Path.Combine(folder, "fruit.scr.csv")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StoppingAListenerThatIsNotListeningReportsThatItStopped()
        {
            // As when the template editor's mode is Off and an action is performed: the action
            // runs once the stop is reported.
            using (var driver = new AsyncWebDriver(null))
            {
                var stopped = new BlockingCollectionOf<string>();
                new MouseListener(driver).StopListener(s => stopped.Add("stopped"));
                Assert.Equal("stopped", stopped.Take());
            }
        }

        [Fact]
        public void MenuJsonHoldsEachItemAndACommandIdSentToTheDispatcherRunsThatItem()
        {
            var menu = new ExtensionMenu(TestServer.FreePort());
            var clicked = new BlockingCollectionOf<string>();
            menu.AddMenuItem("Open Project", () => clicked.Add("open"));
            menu.AddSeparator();
            menu.AddMenuItem("Recent Projects", () => clicked.Add("recent"));

            var json = JObject.Parse(JsonConvert.SerializeObject(menu));
            Assert.Equal(menu.port, (int)json["port"]);
            var items = json["items"].Select(i => new { id = (string)i["id"], text = (string)i["text"] }).ToList();
            Assert.Equal(new[] { "Open Project", "-", "Recent Projects" }, items.Select(i => i.text));
            Assert.Equal(3, items.Select(i => i.id).Distinct().Count());

            // As ToolbarForm wires it: every command but openproject goes to the menu.
            var dispatcher = new HttpCommandDispatcher(parameters => menu.Execute(parameters["command"]));
            dispatcher.Start($"http://localhost:{menu.port}/");
            try
            {
                using (var client = new WebClient())
                {
                    // The extension's request for the item clicked.
                    client.DownloadString($"http://localhost:{menu.port}/?command={items[2].id}&timestamp=1");
                    Assert.Equal("recent", clicked.Take());
                }
            }
            finally
            {
                dispatcher.Stop();
            }
        }
    }
}
