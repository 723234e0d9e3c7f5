/*
 * Runs crawls and editor calls against a headless Chromium that one Browser fixture starts for the
 * whole class, with its driver callbacks posted to a ThreadContext thread. Call turns each
 * callback-style driver call into a blocking wait, and On runs a delegate with the raw IWebDriver
 * on the driver's thread and rethrows its exception. Tag, Group, NewTemplate and Act build a
 * Template in memory. Crawl runs that template through Crawler.ProcessProject, and Column pulls
 * one named column out of the collected rows. Each test serves its pages from a TestServer.Html
 * lambda that maps the request path to markup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.CollectedData;
using MelvoVia.DataModel.Browser;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.WebAccess;
using MelvoVia.WebAccess.Processor;
using OpenQA.Selenium;
using Xunit;

namespace MelvoVia.Tests
{
    /// <summary>
    /// Crawls and editor calls in headless Chromium, through AsyncWebDriver as the program uses it,
    /// on pages served from 127.0.0.1. One browser serves all tests of the class; the crawls fill the
    /// static MemoryDataCollector, hence the collection.
    /// </summary>
    [Collection("MelvoVia AppData")]
    public class WebAccessTests : IClassFixture<WebAccessTests.Browser>
    {
        /// <summary>
        /// Runs posted callbacks one after another on its own thread, like a UI thread.
        /// </summary>
        public sealed class ThreadContext : SynchronizationContext
        {
            /// <summary>
            /// The queue may be added to from any thread, and only Thread takes from it, so posted
            /// callbacks run one at a time in the order they were posted.
            /// </summary>
            private readonly BlockingCollection<Action> posts = new BlockingCollection<Action>();
            public Thread Thread { get; }

            public ThreadContext()
            {
                // Nothing completes the queue, so this loop waits for posts forever; IsBackground
                // lets the test process end regardless.
                Thread = new Thread(() => { foreach (var post in posts.GetConsumingEnumerable()) post(); }) { IsBackground = true };
                Thread.Start();
            }

            /// <summary>
            /// The closure binds state now, so the callback runs later on Thread with the value
            /// given at post time.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => posts.Add(() => d(state));
        }

        public sealed class Browser : IDisposable
        {
            public ThreadContext Context { get; } = new ThreadContext();
            public AsyncWebDriver Driver { get; }

            public Browser()
            {
                Exception error = null;
                // The driver is given Context so its callbacks arrive on Context's thread. The
                // handler records any exception raised while the browser starts.
                Driver = new AsyncWebDriver(Context) { ExceptionThrown = s => error = (Exception)s };
                // A headless browser has no window handle.
                Assert.Equal(IntPtr.Zero, (IntPtr)Call(cb => Driver.Start(WebBrowserType.Chrome, true, false, null, cb)));
                // The start must raise no error; the handler is then removed so later tests see no
                // stale handler unless they set one.
                Assert.Null(error);
                Driver.ExceptionThrown = null;
            }

            /// <summary>
            /// xUnit disposes the fixture after the class's last test, which ends the shared
            /// browser.
            /// </summary>
            public void Dispose() => Driver.Dispose();
        }

        private readonly Browser browser;
        private AsyncWebDriver Driver => browser.Driver;

        public WebAccessTests(Browser browser) => this.browser = browser;

        /// <summary>
        /// Makes a call that reports through one callback and returns the callback's state.
        /// </summary>
        private static object Call(Action<SendOrPostCallback> call, List<Thread> callbackThreads = null)
        {
            // TrySetResult lets only the first callback count, so a second callback from the same
            // call is ignored instead of throwing.
            var done = new TaskCompletionSource<object>();
            call(s =>
            {
                // The thread is recorded before the task completes, so the list is already filled
                // when the caller's wait returns.
                callbackThreads?.Add(Thread.CurrentThread);
                done.TrySetResult(s);
            });
            // A callback that never comes fails the test after 120 seconds rather than hanging the
            // run.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(120)), "no callback");
            return done.Task.Result;
        }

        /// <summary>
        /// Runs work with the driver on its thread and returns its result; what it throws is thrown here.
        /// </summary>
        private T On<T>(Func<IWebDriver, T> work)
        {
            T result = default(T);
            Exception error = null;
            // Exceptions are caught inside the action, so they never reach the driver's
            // ExceptionThrown. Call waits for the completion callback before result and error are
            // read.
            Call(cb => Driver.PerformAction(d => { try { result = work(d); } catch (Exception ex) { error = ex; } }, cb));
            if (error != null)
                throw new Exception("on the driver thread", error);
            return result;
        }

        private static DataTag Tag(string name, string xcPath, DataCaptureType type = DataCaptureType.Text) =>
            new DataTag(PathElement.ParseXcPath(xcPath)) { FieldName = name, DataCaptureType = type };

        private static DataGroup Group(Template template, bool isList, params DataTag[] tags)
        {
            // Priority is the count before adding, so groups are numbered 0, 1, … in the order
            // they are built; the first list group gets 0.
            var group = new DataGroup { Template = template, IsList = isList, Priority = template.DataGroups.Count };
            group.DataTags.AddRange(tags);
            template.DataGroups.Add(group);
            return group;
        }

        private static Template NewTemplate(params DataTag[] listTags)
        {
            var template = new Template { AsyncScriptDelay = 0 };
            // The first group is always the list group, which is why tests refer to DataGroups[0].
            Group(template, true, listTags);
            return template;
        }

        private static TemplateAction Act(Template template, ActionType type, DataTag element, Template child = null)
        {
            // Every action built here uses the Click command; only its type, element and child
            // template vary.
            var action = new TemplateAction { ActionType = type, BrowserCommand = BrowserCommand.Click, Element = element, Template = template, ChildTemplate = child };
            template.TemplateActions.Add(action);
            return action;
        }

        /// <summary>
        /// Runs the project as CrawlerViewModel does and returns the collected rows.
        /// </summary>
        private List<OutputRow> Crawl(string url, Template template)
        {
            var project = new Project { StartUrl = url, Template = template };
            var collector = new MemoryDataCollector();
            bool status = false;
            // ProcessProject runs inside PerformAction so it uses the driver on its own thread;
            // Call waits for completion before status is checked.
            Call(cb => Driver.PerformAction(driver => status = Crawler.ProcessProject(driver, project, collector, new CrawlerMonitor()), cb));
            Assert.True(status);
            return collector.OutputRows;
        }

        /// <summary>
        /// Rows are flattened in order and then items within each row. Items whose OutputColumn is
        /// null are skipped through the null-conditional.
        /// </summary>
        private static List<string> Column(IEnumerable<OutputRow> rows, string name) =>
            rows.SelectMany(r => r.OutputItems).Where(i => i.OutputColumn?.ColumnName == name).Select(i => i.Data).ToList();

        private static string Page(string title, string body) =>
            $"<html><head><title>{title}</title></head><body>{body}</body></html>";

        /// <summary>
        /// Each item gets its text in a span and its length in a b, so "apple" yields
        /// &lt;b&gt;5&lt;/b&gt;; this is where the expected "5", "3", "6" come from.
        /// </summary>
        private static string List(params string[] items) =>
            "<ul>" + string.Concat(items.Select(i => $"<li><span>{i}</span><b>{i.Length}</b></li>")) + "</ul>";

        [Fact]
        public void ListGroupWithTwoTagsCollectsEveryRow()
        {
            using (var server = TestServer.Html(p => Page("List", List("apple", "fig", "banana"))))
            {
                // The paths point at the first li only; the list group is expected to yield one
                // row per li.
                var rows = Crawl(server.BaseUrl, NewTemplate(Tag("Name", "/html/body/ul/li[1]/span[1]"), Tag("Length", "/html/body/ul/li[1]/b[1]")));

                Assert.Equal(new[] { "apple", "fig", "banana" }, Column(rows, "Name"));
                Assert.Equal(new[] { "5", "3", "6" }, Column(rows, "Length"));
            }
        }

        [Fact]
        public void NextPageActionCollectsTheRowsOfEveryPageOnce()
        {
            using (var server = TestServer.Html(p =>
            {
                // The root path is page 1. For "/page2", Substring(5) gives "2".
                int page = p == "/" ? 1 : int.Parse(p.Substring(5));
                // Page 3 gets no Next link, so paging has to stop there.
                string next = page < 3 ? $"<a href=\"/page{page + 1}\">Next</a>" : "";
                return Page("Page " + page, List($"a{page}", $"b{page}") + next);
            }))
            {
                var template = NewTemplate(Tag("Name", "/html/body/ul/li[1]/span[1]"), Tag("Length", "/html/body/ul/li[1]/b[1]"));
                var next = Tag("Next", "/html/body/a[1]");
                // The Next link goes in its own non-list group with priority 1, and the paging
                // action points at it.
                Group(template, false, next);
                Act(template, ActionType.Paging, next);

                var rows = Crawl(server.BaseUrl, template);

                // Each page's two rows must appear exactly once, in page order.
                Assert.Equal(new[] { "a1", "b1", "a2", "b2", "a3", "b3" }, Column(rows, "Name"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LinkActionCollectsDetailPagesAsChildRowsAndReturnsToTheList(bool openNewTab)
        {
            using (var server = TestServer.Html(p => p == "/"
                ? Page("Links", "<ul>" + string.Concat(new[] { 1, 2, 3 }.Select(i => $"<li><a href=\"/d{i}\">Item {i}</a><i>n{i}</i></li>")) + "</ul>")
                : Page("Detail", $"<h1>Detail</h1><p>text of {p.Substring(1)}</p>")))
            {
                var link = Tag("Link", "/html/body/ul/li[1]/a[1]");
                var template = NewTemplate(link, Tag("Note", "/html/body/ul/li[1]/i[1]"));
                // The child template collects the detail page's paragraph, such as "text of d2"
                // for path "/d2". The theory runs once in the same tab and once in a new tab.
                Act(template, ActionType.Link, link, NewTemplate(Tag("Text", "/html/body/p[1]"))).OpenNewTab = openNewTab;

                var rows = Crawl(server.BaseUrl, template);

                // Top-level rows have no parent; a detail row points to its list row through
                // ParentOutputRow_Id.
                var notes = rows.Where(r => r.ParentOutputRow_Id == null).ToList();
                Assert.Equal(new[] { "n1", "n2", "n3" }, Column(notes, "Note"));
                // Single demands exactly one Text item under each note row.
                Assert.Equal(new[] { "text of d1", "text of d2", "text of d3" },
                    notes.Select(n => Column(rows.Where(r => r.ParentOutputRow_Id == n.Id), "Text").Single()));
                int windows = 0;
                Call(cb => Driver.PerformAction(d => windows = d.WindowHandles.Count, cb));
                // After the crawl only one window may remain, whether or not tabs were opened, and
                // the browser must be back on the list page.
                Assert.Equal(1, windows);
                Assert.Equal(server.BaseUrl, ((PageInfo)Call(Driver.GetPageInfo)).Url);
            }
        }

        [Fact]
        public void InputValuesAreTypedIntoTheFormAndEachResultIsCollected()
        {
            // The oninput handler writes "Result " plus the upper-cased value into the paragraph.
            using (var server = TestServer.Html(p => Page("Form",
                "<input type=\"text\" oninput=\"document.getElementById('out').textContent = 'Result ' + this.value.toUpperCase()\"><p id=\"out\"></p>")))
            {
                var template = NewTemplate(Tag("Query", "/html/body/input[1]", DataCaptureType.UserInput), Tag("Result", "/html/body/p[1]"));
                // Without a list group, the input and result are taken once per input value.
                template.DataGroups[0].IsList = false;
                // Data holds one value per line, so "one\ntwo" gives two runs and the results
                // "Result ONE" and "Result TWO".
                template.DataGroups[0].DataTags[0].Data = "one\ntwo";

                var rows = Crawl(server.BaseUrl, template);

                Assert.Equal(new[] { "Result ONE", "Result TWO" }, Column(rows, "Result"));
            }
        }

        [Fact]
        public void EditorCallsReadTheLivePageAndCallBackOnTheCallersContext()
        {
            using (var server = TestServer.Html(p => Page("Editor", "<div><h1 class=\"head\">Hello</h1></div>")))
            {
                var threads = new List<Thread>();
                // Navigate's first callback gets the URL reached; no failure callback is passed
                // here.
                Assert.Equal(server.BaseUrl, Call(cb => Driver.Navigate(server.BaseUrl, cb, null), threads));

                var tree = (TreeNode)Call(Driver.GetDocumentTree, threads);
                // The path carries no indexes and still resolves the single h1.
                var heading = tree.GetTreeNode(PathElement.ParseXcPath("/html/body/div/h1"));
                Assert.Equal("Hello", heading.InnerText);

                var info = (PageInfo)Call(Driver.GetPageInfo, threads);
                Assert.Equal(new[] { server.BaseUrl, "Editor" }, new[] { info.Url, info.Title });

                // The second path is empty, and its entry in the returned list is expected to be
                // null.
                var paths = new List<List<PathElement>> { heading.GetPath(), new List<PathElement>() };
                Assert.Equal(new[] { "<h1 class=\"head\">Hello</h1>", null }, (List<string>)Call(cb => Driver.GetOuterHtml(paths, cb), threads));
                // All four calls that recorded threads must have called back on the fixture's
                // context thread.
                Assert.Equal(4, threads.Count(t => t == browser.Context.Thread));
            }
        }

        [Fact]
        public void FailuresGoToTheErrorCallbackAndAFailedActionStillCompletes()
        {
            var errors = new List<object>();
            // The handler is set on the shared driver, so the finally block clears it for the
            // other tests.
            Driver.ExceptionThrown = errors.Add;
            try
            {
                string closed = $"http://127.0.0.1:{TestServer.FreePort()}/";
                // The success callback is wrapped to return "completed", which would fail the type
                // check. The failure must reach the error callback as a WebDriverException and not
                // ExceptionThrown.
                Assert.IsAssignableFrom<WebDriverException>(Call(cb => Driver.Navigate(closed, s => cb("completed"), cb)));
                Assert.Empty(errors);

                // A throwing action still completes with null, and its exception goes to
                // ExceptionThrown exactly once.
                Assert.Null(Call(cb => Driver.PerformAction(d => throw new InvalidOperationException("action failed"), cb)));
                Assert.Equal("action failed", Assert.IsType<InvalidOperationException>(Assert.Single(errors)).Message);
            }
            finally
            {
                Driver.ExceptionThrown = null;
            }
        }

        [Fact]
        public void AnActionRetriedAfterAnAcceptedAlertReportsItsOwnResult()
        {
            using (var server = TestServer.Html(p => Page("Alert", "<p>text</p>")))
            {
                var action = new PageAction(new TemplateAction { BrowserCommand = BrowserCommand.ExecuteScript, Script = "document.title = 'done';", Template = new Template { AsyncScriptDelay = 0 } });
                var result = On(d =>
                {
                    d.Navigate().GoToUrl(server.BaseUrl);
                    // The first alert fails the action's first try; the second is accepted before the retry.
                    ((IJavaScriptExecutor)d).ExecuteScript("setTimeout(function () { alert('first'); alert('second'); }, 0);");
                    // The pause lets the timeout fire, so the first alert is open when Perform
                    // starts.
                    Thread.Sleep(300);
                    action.Perform(d);
                    // The title "done" shows the script actually ran on the retry.
                    return new[] { action.Result.ToString(), d.Title };
                });
                Assert.Equal(new[] { ActionResult.Ok.ToString(), "done" }, result);
            }
        }

        [Fact]
        public void EmptyUserInputUnchecksACheckedCheckbox()
        {
            using (var server = TestServer.Html(p => Page("Box", "<input type=\"checkbox\" checked>")))
            {
                Assert.False(On(d =>
                {
                    d.Navigate().GoToUrl(server.BaseUrl);
                    // An empty value sent to a checked checkbox is expected to uncheck it.
                    CrawlerAction.PerformWebDriverSendUserInput(d, PathElement.ParseXcPath("/html/body/input[1]"), "");
                    return d.FindElement(By.TagName("input")).Selected;
                }));
            }
        }

        [Fact]
        public void ElementHelpersReadTheGivenElementAndRefuseANullOne()
        {
            using (var server = TestServer.Html(p => Page("Link", "<a id=\"go\" href=\"/next\">Go</a>")))
            {
                var result = On(d =>
                {
                    d.Navigate().GoToUrl(server.BaseUrl);
                    var engine = new ScriptEngine(d);
                    var node = engine.GetElementAttributes(d.FindElement(By.Id("go")));
                    var byText = engine.FindElementBySizzleCss(PathElement.SizzlePath(PathElement.ParseXcPath("/html/body/a[text=\"Go\"]")));
                    // SaveElementImage with a null element must return false. byText uses ?. so a
                    // failed lookup yields null instead of throwing.
                    return new object[] { node.TagName, node.Id, node.HRef, d.SaveElementImage(null, "unused.png"), byText?.GetAttribute("id") };
                });
                // The expected HRef is absolute, resolved against BaseUrl, which ends in a slash.
                Assert.Equal(new object[] { "a", "go", server.BaseUrl + "next", false, "go" }, result);
            }
        }

        [Fact]
        public void WindowVisitorReturnsToTheTopAfterAFrameHandlerErrorAndWalksTheFramesAgain()
        {
            using (var server = TestServer.Html(p => p == "/" ? Page("Top", "<iframe src=\"/inner\"></iframe>") : Page("Inner", "<p>inner</p>")))
            {
                var result = On(d =>
                {
                    d.Navigate().GoToUrl(server.BaseUrl);
                    var paths = new List<string>();
                    bool failed = false;
                    // The top window is visited with path "" and the frame with its element path.
                    // The handler throws only on the first frame visit.
                    var visitor = new WindowVisitor(d)
                    {
                        ProcessWindow = (w, path) =>
                        {
                            if (path != "" && !failed)
                            {
                                failed = true;
                                throw new InvalidOperationException("handler failed");
                            }
                            paths.Add(path);
                            return true;
                        }
                    };
                    visitor.Visit();
                    // The test expects Visit to absorb the handler's throw and leave the driver in
                    // the top document, so the title is "Top".
                    var title = (string)((IJavaScriptExecutor)d).ExecuteScript("return document.title;");
                    // The paths are cleared so only the second walk counts. Its "" and
                    // "/html/body/iframe" join to ";/html/body/iframe".
                    paths.Clear();
                    visitor.Visit();
                    return new[] { title, string.Join(";", paths) };
                });
                Assert.Equal(new[] { "Top", ";/html/body/iframe" }, result);
            }
        }
    }
}
