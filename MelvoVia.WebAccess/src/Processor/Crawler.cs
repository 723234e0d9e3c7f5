/*
 * Drives a Selenium browser through a project's pages as a template directs, collecting data rows
 * and carrying out the template's actions. ProcessProject builds one root Crawler and hands it the
 * start URL and then each extra URL. For every page, ProcessContent runs document actions,
 * collects rows from a document tree, tries each set of user input values, saves the rows to the
 * shared DataCollector, runs data-collection element actions and then paging actions, and repeats
 * while a paging action succeeds. A data-collection action with a different child template starts
 * a nested Crawler on the same driver, collector and monitor, which tags its rows with the id of
 * the row that opened it. Cancellation through CrawlerMonitor is checked between steps, and most
 * failures are reported and logged rather than thrown.
 */
using MelvoVia.DataAccess;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.WebAccess.Helper;
using log4net;
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace MelvoVia.WebAccess.Processor
{
    public class Crawler
    {
        #region Public methods

        /// <summary>
        /// Overload without a monitor: progress then goes only to the log, and CrawlingCancelled is
        /// always false, so crawling is never cancelled.
        /// </summary>
        public static bool ProcessProject(IWebDriver driver, Project project, DataCollector dataCollector)
            => ProcessProject(driver, project, dataCollector, null);

        /// <summary>
        /// Returns false if any URL threw out of ProcessUrl; the remaining URLs are still
        /// processed. Process catches exceptions from page content itself, so mainly failures in
        /// frame switching, navigation or the delay reach this catch.
        /// </summary>
        public static bool ProcessProject(IWebDriver driver, Project project, DataCollector dataCollector, CrawlerMonitor crawlerMonitor)
        {
            bool status = true;

            log.Debug($"Starting project...");

            project.Init();

            dataCollector.SetProject(project);

            // One crawler serves every URL, so its ActionCounter, and with it each action's
            // MaxActions limit, spans the whole project run. The null parent row id leaves
            // ParentDataRowId null on all top-level rows.
            var crawler = new Crawler(driver, project.Template, dataCollector, crawlerMonitor, null);
            // The start URL is always visited first, followed by the extra URLs in their list
            // order; null or empty entries are skipped by the filter below.
            var toProcess = new List<string>()
            {
                project.StartUrl,
            };

            if (project.Urls != null)
            {
                toProcess.AddRange(project.Urls);
            }

            foreach (string url in toProcess.Where(url => !string.IsNullOrEmpty(url)))
            {
                try
                {
                    crawler.ProcessUrl(url, project.DomainCookiesHandling, project.Cookies);

                    // Cancellation is checked only after a URL completes normally, so a cancel
                    // made during a failing URL takes effect at the next URL's checks.
                    if (crawlerMonitor != null && crawlerMonitor.CrawlingCancelled)
                    {
                        break;
                    }
                }
                catch (Exception exc)
                {
                    log.Error(exc);

                    crawlerMonitor?.Report(exc.Message);

                    status = false;
                }
            }

            log.Debug($"Crawler finished");

            crawlerMonitor?.Report("Processing complete");
            crawlerMonitor?.Report("Saving data...");

            // Runs after the completion messages, so the method returns only once WaitToFinish has
            // returned.
            dataCollector?.WaitToFinish();

            return status;
        }

        #endregion Public methods

        #region Private types

        /// <summary>
        /// One value to type into a page field: the data tag it belongs to, the element path taken
        /// from the collected data item, and the text to send.
        /// </summary>
        private class CrawlerInputItem
        {
            public Guid? DataTagId { get; set; }
            public List<PathElement> Path { get; set; }
            public string Data { get; set; }
        }

        /// <summary>
        /// Pairs a collected row with the tree node of the action's element in that row; the row id
        /// becomes the parent row id of any child crawler the action starts.
        /// </summary>
        public class RowNode
        {
            public Guid RowId { get; set; }
            public TreeNode Node { get; set; }
        }

        #endregion Private types

        #region Private fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private DataCollector dataCollector;
        private CrawlerMonitor crawlerMonitor;
        private Template template;
        private IWebDriver driver;
        /// <summary>
        /// Id of the row whose action opened this crawler, or null for the root crawler;
        /// CollectData stamps it onto every row it returns.
        /// </summary>
        private Guid? parentDataRowId;

        /// <summary>
        /// CollectData brackets each selection with ModifyNextElementPath and
        /// RestoreNextElementPath, and a successful paging action advances it with
        /// IncreaseNextElement.
        /// </summary>
        private PagingHelper pagingHelper;
        /// <summary>
        /// Recreated at the start of each ProcessContent call; rows added after each page are
        /// filtered out of later collections, so content repeated on following pages is not saved
        /// again.
        /// </summary>
        private CrawlerCache crawlerCache;

        #endregion Private fields

        #region Private properties

        private bool CrawlingCancelled
            => crawlerMonitor != null && crawlerMonitor.CrawlingCancelled;

        #endregion Private properties

        #region Public properties

        /// <summary>
        /// Key = Action.Id, Value = Actions made
        /// </summary>
        public IDictionary<Guid, int> ActionCounter = new Dictionary<Guid, int>();

        #endregion Public properties

        #region Private methods

        /// <summary>
        /// Only ProcessProject and PerformAction create crawlers; a child crawler gets its own
        /// PagingHelper, cache and ActionCounter but shares the driver, collector and monitor.
        /// </summary>
        private Crawler(IWebDriver driver, Template template, DataCollector collector, CrawlerMonitor crawlerMonitor, Guid? parentDataRowId)
        {
            this.template = template;
            this.driver = driver;
            this.dataCollector = collector;
            this.parentDataRowId = parentDataRowId;
            this.crawlerMonitor = crawlerMonitor;

            this.pagingHelper = new PagingHelper(template);
        }

        private void ProcessUrl(string url, DomainCookiesHandling domainCookiesHandling, List<DomainCookie> cookies)
        {
            // Returns to the top frame first, so a frame selected while processing an earlier page
            // does not remain the context for navigation.
            driver.SwitchToTopFrame();
            driver.Navigate(url, domainCookiesHandling, cookies);

            log.Debug($"Crawler started at: {url}");
            log.Debug($"Cookies handling: {domainCookiesHandling.ToString()}");

            // Waits the template delay plus a tenth of a second before reading the page; for
            // example a Delay of 2 gives a 2.1 second pause.
            Thread.Sleep(TimeSpan.FromSeconds(this.template.Delay + .1));

            Process();

            log.Debug($"Crawler finished processing url: {url}");
        }

        /// <summary>
        /// Used by both root and child crawlers, so an exception in page processing is reported and
        /// logged here instead of escaping into the parent's action.
        /// </summary>
        private void Process()
        {
            try
            {
                ProcessContent();
            }
            catch (Exception exc)
            {
                Report(exc.Message);
                log.Error(exc);
            }
        }

        private void ProcessContent()
        {
            // A template with no data tags in any group and no actions has nothing to collect or
            // do, so the page is left untouched.
            if (!this.template.DataGroups.SelectMany(g => g.DataTags).Any() && !this.template.TemplateActions.Any())
            {
                return;
            }

            bool nextPageExists = false;
            this.crawlerCache = new CrawlerCache(this.template);

            do
            {
                if (CrawlingCancelled)
                    break;

                // Each page, including each page reached by paging, is announced with its title
                // and URL.
                this.Report($"{Environment.NewLine}{driver.Title}{Environment.NewLine}{driver.Url}");

                // Document-level actions without an element (scrolling, waits, navigation) run
                // before collection so their effect is visible in the collected data.
                ExecuteNonElementActions(ActionType.Document);

                List<DataRow> data;
                TreeNode docTree;
                CollectData(out data, out docTree);

                if (CrawlingCancelled)
                    break;

                //send user input
                List<List<CrawlerInputItem>> inputCombinations = GetInputCombinations(data);

                // Without input fields a single empty combination is used, so the page is still
                // saved and its actions still run exactly once.
                if (!inputCombinations.Any())
                    inputCombinations.Add(new List<CrawlerInputItem>());

                foreach (List<CrawlerInputItem> inputCombination in inputCombinations)
                {
                    SendUserInput(inputCombination);

                    //Data located on main page may change after user input
                    //If user input exists we need to recollect data
                    if (inputCombination.Any())
                    {
                        // The first collection only located the input fields; after typing, rows
                        // are collected again so the saved data reflects the new input.
                        CollectData(out data, out docTree);
                    }

                    SaveData(data);

                    // The executor always returns true, so every row node of every data-collection
                    // action is visited. After a successful action the browser state captured
                    // beforehand is restored, unless the child template contains a ParentCollector
                    // action, in which case the browser is left where the child finished.
                    ExecuteElementActions(data, ActionType.DataCollecion,
                        (templateAction, rowNode) =>
                        {
                            BrowserState browserState = BrowserState.Capture(driver);

                            var result = PerformElementAction(rowNode.Node, templateAction, rowNode.RowId);

                            if (result == ActionResult.Ok)
                            {
                                ResponseType responseType = templateAction.ResponseType;

                                if (templateAction.ChildTemplate != null)
                                {
                                    if (templateAction.ChildTemplate.TemplateActions.Exists(
                                    ta => ta.ActionType == ActionType.ParentCollector))
                                    {
                                        return true;
                                    }
                                }

                                browserState.Restore(driver, responseType, this.template.Delay);
                            }

                            return true;
                        });

                    if (CrawlingCancelled)
                        break;
                }

                if (CrawlingCancelled)
                    break;

                // This page's rows join the cache before paging, so identical rows found on the
                // next page are dropped by CollectData.
                crawlerCache.Add(data);
                nextPageExists = false;

                //It is supposed that there will be only one action per page of type paging
                ExecuteElementActions(data, ActionType.Paging,
                    (templateAction, rowNode) =>
                    {
                        var result = PerformElementAction(rowNode.Node, templateAction, rowNode.RowId);

                        if (result == ActionResult.Ok)
                        {
                            nextPageExists = true;
                            pagingHelper.IncreaseNextElement();

                            Report($"Page {pagingHelper.NextPageCounter + 1}");
                        }

                        return false;
                    });

                //There are no more paging actions
                if (!nextPageExists)
                {
                    // ParentCollector actions run only once no further page was reached, and again
                    // only the first node is tried before the executor stops the loop.
                    ExecuteElementActions(data, ActionType.ParentCollector,
                        (templateAction, rowNode) =>
                        {
                            PerformElementAction(rowNode.Node, templateAction, rowNode.RowId);

                            return false;
                        });
                }
            }
            while (nextPageExists);

            // Runs once after the last page; ExecuteNonElementActions restores the captured
            // browser state after each data-collection action.
            ExecuteNonElementActions(ActionType.DataCollecion);
        }

        /// <summary>
        /// Visits data groups that have a tag attached to an action of the given type, ordered by
        /// group priority, then each action of that type whose element belongs to the group,
        /// ordered by element priority, and calls the executor for each row node. A false return
        /// from the executor ends the whole method; an exception on one node is reported and the
        /// next node is tried.
        /// </summary>
        private void ExecuteElementActions(List<DataRow> data, ActionType actionType,
            Func<TemplateAction, RowNode, bool> actionExecutor)
        {
            if (CrawlingCancelled)
                return;

            try
            {
                // Snapshot of the page used to notice whether an earlier action changed the page
                // before a later node is used.
                TreeNode dataNode = GetDocumentTree();

                foreach (var groupId in this.template.DataGroups
                    .Where(dg => dg.DataTags.Exists(dt => dt.AttachedAction != null && dt.AttachedAction.ActionType == actionType))
                    .OrderBy(dg => dg.Priority)
                    .Select(dg => dg.Id))
                {
                    //Process actions for data group ordered by priority
                    var actions = this.template.TemplateActions.Where(t => t.ActionType == actionType &&
                            t.Element != null && t.Element.DataGroup.Id == groupId)
                        .OrderBy(ta => ta.Element.Priority);

                    foreach (var action in actions)
                    {
                        // A data-collection action on a list group that stays in the same tab may
                        // reload or restore the page between items, which can leave the nodes
                        // collected earlier stale.
                        bool isSameTabList = action.ActionType == ActionType.DataCollecion &&
                            !action.OpenNewTab &&
                            action.Element != null &&
                            action.Element.DataGroup.IsList;

                        var actionNodes = GetActionNodes(data, action);

                        log.Debug("Action elements to process: " + actionNodes.Count().ToString());

                        for (int i = 0; i < actionNodes.Count; i++)
                        {
                            if (CrawlingCancelled)
                                return;

                            try
                            {
                                var actionNode = actionNodes[i];

                                //For a link list we may need to recalculate elements.  For the first
                                //elemnet url remain the same
                                if (i > 0 && isSameTabList)
                                {
                                    // From the second item on, if the page tree differs from the
                                    // last snapshot and is not empty, rows are collected again and
                                    // the i-th node is taken afresh. For a list of five links at i
                                    // = 2, the third node from the new collection is used, or null
                                    // if fewer than three exist, and a null node is skipped below.
                                    var newDataNode = GetDocumentTree();

                                    if (!TreeNode.AreEqual(newDataNode, dataNode) && newDataNode != null &&
                                            !string.IsNullOrEmpty(newDataNode.TagName))
                                    {
                                        dataNode = newDataNode;
                                        actionNode.Node = GetActualActionNode(action, i);
                                    }
                                }

                                //Performing the next action
                                if (actionExecutor != null && actionNode.Node != null && !actionExecutor(action, actionNode))
                                {
                                    return;
                                }
                            }
                            catch (Exception exc)
                            {
                                Report(exc.Message);
                                log.Error(exc);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Report(exc.Message);
                log.Error(exc);
            }
        }

        /// <summary>
        /// A null node gives ElementNotFound without touching the counter. A positive MaxActions
        /// caps how often this crawler runs the action id; with MaxActions 3 the first three calls
        /// raise the count to 1, 2 and 3 and run, and the fourth sees 3 &gt;= 3 and returns
        /// MaxActionsExceeded. Zero or a negative value means no limit.
        /// </summary>
        private ActionResult PerformElementAction(TreeNode node, TemplateAction action, Guid? parentRowId)
        {
            //No node to perform action on
            if (node == null)
            {
                log.Debug(
                    string.Format(
                        "Action {0}, command {1} completed with result {2}",
                        action.ActionType.ToString(),
                        action.BrowserCommand.ToString(),
                        ActionResult.ElementNotFound.ToString()));

                return ActionResult.ElementNotFound;
            }

            //Actions number to execute is limited
            if (action.MaxActions > 0)
            {
                int actionsCount = 0;

                if (ActionCounter.ContainsKey(action.Id))
                {
                    actionsCount = ActionCounter[action.Id];
                }

                if (actionsCount >= action.MaxActions)
                {
                    log.Debug(
                        string.Format(
                            "Action {0}, command {1} completed with result {2}.  Actions count {3}",
                            action.ActionType.ToString(),
                            action.BrowserCommand.ToString(),
                            ActionResult.MaxActionsExceeded.ToString(),
                            actionsCount));

                    return ActionResult.MaxActionsExceeded;
                }

                actionsCount++;

                ActionCounter[action.Id] = actionsCount;
            }

            // The result returned is whatever PerformAction leaves on the ElementAction, including
            // Exception when cancelled or when the action throws.
            CrawlerAction elementAction = new ElementAction(action, node);

            PerformAction(action, parentRowId, elementAction);

            return elementAction.Result;
        }

        /// <summary>
        /// Collects rows from the current page again and returns the node at index i for the
        /// action, or null if fewer nodes exist now; rows already cached from earlier pages are not
        /// counted.
        /// </summary>
        private TreeNode GetActualActionNode(TemplateAction openChildAction, int i)
        {
            TreeNode result = null;

            List<DataRow> dataRows;
            TreeNode dataNode;
            CollectData(out dataRows, out dataNode);

            var nodes = GetActionNodes(dataRows, openChildAction);

            if (nodes != null && nodes.Count > i)
            {
                result = nodes[i].Node;
            }

            return result;
        }

        /// <summary>
        /// Keeps row order and, for each row holding an item of the action's element tag, takes the
        /// first such item's node; rows without that tag contribute nothing.
        /// </summary>
        private List<RowNode> GetActionNodes(List<DataRow> data, TemplateAction templateAction)
        {
            var sourceTag = templateAction.Element;

            return data.Where(r => r.DataItems.Exists(di => di.DataTagId == sourceTag.Id))
                .Select(r => new
                {
                    RowId = r.Id,
                    DataItem = r.DataItems.Where(di => di.DataTagId == sourceTag.Id).FirstOrDefault()
                })
                .Where(ri => ri.DataItem != null)
                .Select(ri => new RowNode()
                {
                    RowId = ri.RowId,
                    Node = ri.DataItem.Node
                })
                .ToList();
        }

        /// <summary>
        /// When cancelled the action is marked Exception and not performed. A partial update where
        /// a new page was expected is logged and then treated as Ok. Only an Ok data-collection
        /// action whose child template differs from its own template starts a child crawler, which
        /// processes the current browser page synchronously before this method returns.
        /// </summary>
        private void PerformAction(TemplateAction action, Guid? parentRowId, CrawlerAction crawlerAction)
        {
            if (CrawlingCancelled)
            {
                crawlerAction.Result = ActionResult.Exception;
                return;
            }

            try
            {
                //Performing action
                crawlerAction.Perform(driver);

                if (crawlerAction.Result == ActionResult.PartialUpdateExpectingNewPage)
                {
                    log.Error(
                        "Partial update while expecting a new page. Potential problems when going back;");

                    crawlerAction.Result = ActionResult.Ok;
                }

                //Processing child actions
                if (crawlerAction.Result == ActionResult.Ok && action.ChildTemplate != null &&
                    action.ChildTemplate != action.Template && action.ActionType == ActionType.DataCollecion)
                {
                    var childCrawler = new Crawler(driver, action.ChildTemplate, this.dataCollector, this.crawlerMonitor, parentRowId);
                    childCrawler.Process();
                }
            }
            catch (Exception exc)
            {
                crawlerAction.Result = ActionResult.Exception;

                Report(exc.Message);
                log.Error(exc);
            }
        }

        /// <summary>
        /// Page opening actions like waiting for page loading, pressing nvaigation buttons
        /// </summary>
        private void ExecuteNonElementActions(ActionType actionType)
        {
            // Handles actions without an element, ordered by BrowserCommand value. The browser
            // state is captured once before the loop and restored after each data-collection
            // action, so every such action returns to the same starting state; commands not in the
            // switch are ignored apart from that restore.
            if (CrawlingCancelled)
                return;

            var templateActions = this.template.TemplateActions
                .Where(ta => ta.ActionType == actionType && ta.Element == null);

            if (!templateActions.Any())
            {
                return;
            }

            BrowserState browserState = BrowserState.Capture(driver);

            foreach (var action in
                    templateActions.OrderBy(a => a.BrowserCommand))
            {
                switch (action.BrowserCommand)
                {
                    case BrowserCommand.ScrollToBottom:

                        // The callback reports scroll progress and returns false once cancelled,
                        // which is how scrolling is told to stop early.
                        PerformAction(action, this.parentDataRowId,
                            new ContinuousScrollAction(action, this.template.AsyncScriptDelay, action.MaxActions,
                            (actionsCount) =>
                            {
                                Report($"Scroll To Bottom: {actionsCount}/{action.MaxActions}");

                                return !CrawlingCancelled;
                            }));

                        break;

                    case BrowserCommand.WaitForPageReadyState:
                    case BrowserCommand.WaitForAjaxComplete:

                        PerformAction(action, this.parentDataRowId, new PageAction(action));
                        break;

                    case BrowserCommand.Navigate:

                        // One navigation per URL in the action's list; the browser state is
                        // restored only after all of them, at the end of this iteration.
                        foreach (string url in action.Urls)
                        {
                            if (CrawlingCancelled)
                                return;

                            PerformAction(action, this.parentDataRowId, new NavigationAction(action, url));
                        }

                        break;
                }

                if (action.ActionType == ActionType.DataCollecion)
                {
                    browserState.Restore(driver, action.ResponseType, this.template.Delay);
                }
            }
        }

        /// <summary>
        /// Every data item matching an input tag with strings becomes an input slot, so a tag found
        /// in two rows yields two slots, each given its tag's string list. Each generated
        /// combination is read by index in the same order as actionItems. On an exception the
        /// combinations built so far are returned, which may be none, leading to the single empty
        /// combination in ProcessContent.
        /// </summary>
        private List<List<CrawlerInputItem>> GetInputCombinations(List<DataRow> data)
        {
            List<List<CrawlerInputItem>> combinations = new List<List<CrawlerInputItem>>();

            try
            {
                var inputTags = this.template.DataGroups
                    .SelectMany(dg => dg.DataTags)
                    .Where(dt => dt.DataCaptureType == DataCaptureType.UserInput && dt.InputStrings.Any());

                //Data items which will receive new values
                var actionItems = inputTags
                    .SelectMany(dt => data
                        .SelectMany(dr => dr.DataItems)
                        .Where(di => di.DataTagId == dt.Id))
                    .ToList();

                List<List<string>> strings = new List<List<string>>();

                foreach (var actionItem in actionItems)
                {
                    var dataTag = inputTags.FirstOrDefault(dt => dt.Id == actionItem.DataTagId);

                    strings.Add(dataTag.InputStrings);
                }

                foreach (var combination in CombinationsGenerator.GenerateCombinations(strings))
                {
                    List<CrawlerInputItem> inputStringData = new List<CrawlerInputItem>();

                    for (int i = 0; i < actionItems.Count; i++)
                    {
                        inputStringData.Add(new CrawlerInputItem()
                        {
                            DataTagId = actionItems[i].DataTagId,
                            Path = actionItems[i].Path,
                            Data = combination[i],
                        });
                    }

                    combinations.Add(inputStringData);
                }
            }
            catch (Exception exc)
            {
                log.Error("GetInputCombinations", exc);
            }

            return combinations;
        }

        /// <summary>
        /// Values are sent ordered first by their data group's priority and then by their tag's
        /// priority; a failure on one field is reported and the remaining fields are still sent.
        /// </summary>
        private void SendUserInput(List<CrawlerInputItem> inputCombination)
        {
            ReportInput(inputCombination);

            var items = inputCombination
                .OrderBy(kvp => this.template.DataGroups
                    .Where(dg => dg.DataTags.Exists(dt => dt.Id == kvp.DataTagId))
                    .FirstOrDefault()
                    .Priority)
                .ThenBy(kvp => this.template.DataGroups
                    .SelectMany(dg => dg.DataTags)
                    .Where(dt => dt.Id == kvp.DataTagId)
                    .FirstOrDefault()
                    .Priority);

            foreach (var item in items)
            {
                try
                {
                    CrawlerAction.PerformWebDriverSendUserInput(driver, item.Path, item.Data);
                }
                catch (Exception exc)
                {
                    Report(exc.Message);
                    log.Error("Send User Input Error", exc);
                }
            }
        }

        /// <summary>
        /// Rows are stored together with the current page URI and cookies. If the URL cannot be
        /// parsed the URI stays about:blank, and if cookies cannot be read the cookie string stays
        /// empty, so saving still happens.
        /// </summary>
        private void SaveData(List<DataRow> data)
        {
            ReportProgress(data);

            Uri uri = new Uri("about:blank");
            string cookieString = "";

            try
            {
                uri = new Uri(driver.Url);
            }
            catch (Exception exc)
            {
                log.Error(exc.Message);
            }

            try
            {
                System.Collections.ObjectModel.ReadOnlyCollection<Cookie> cookies = driver.Manage().Cookies.AllCookies;

                // Builds a header-style string such as "a=1; b=2" from every cookie the driver
                // exposes.
                cookieString = string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}"));                
            }
            catch (Exception exc)
            {
                log.Error("Crawler SaveData. Get cookie failed: " + exc.Message);
            }

            dataCollector.Add(data, uri, cookieString);
        }

        /// <summary>
        /// Counts rows per distinct data group, in order of first appearance, and joins the counts
        /// with '+'. For rows in groups G1, G1, G2 the message is "Data rows collected 2+1"; no
        /// rows give "No data found".
        /// </summary>
        private void ReportProgress(List<DataRow> data)
        {
            /*
            Report counters
            */
            string countersString = "";

            data.Select(r => r.DataGroupId).Distinct().Select(gid => data.Count(r => r.DataGroupId == gid)).ToList()
                .ForEach(r => countersString += r.ToString() + "+");

            if (string.IsNullOrEmpty(countersString))
            {
                countersString = "No data found";
            }
            else
            {
                if (countersString.EndsWith("+"))
                {
                    countersString = countersString.Substring(0, countersString.Length - 1);
                }

                countersString = "Data rows collected " + countersString;
            }

            Report(countersString);
        }

        private void ReportInput(List<CrawlerInputItem> inputItems)
        {
            // The empty combination used when there are no inputs produces no message.
            if (!inputItems.Any())
            {
                return;
            }

            string message = "Input Values: ";

            // Each item adds "FieldName=value; ", using the first tag in the template with that
            // id.
            inputItems.ToList().ForEach(r =>
                message +=
                    this.template.DataGroups.SelectMany(dg => dg.DataTags)
                        .Where(dt => dt.Id == r.DataTagId)
                        .Select(dt => dt.FieldName)
                        .FirstOrDefault() + "=" + r.Data.ToString() + "; ");

            Report(message);
        }

        /// <summary>
        /// Every message goes to the info log and, when a monitor exists, to the monitor as well.
        /// </summary>
        private void Report(string message)
        {
            log.Info(message);

            if (crawlerMonitor != null)
                crawlerMonitor.Report(message);
        }

        /// <summary>
        /// Order matters: the tree is read, each group's Selector builds rows, HTML and snapshot
        /// values are filled in, cached rows are removed, the parent row id is stamped, and rows
        /// whose items are all invalid or that have no items are dropped. The paging path change
        /// wraps the whole selection and is undone at the end.
        /// </summary>
        private void CollectData(out List<DataRow> data, out TreeNode docTree)
        {
            docTree = GetDocumentTree();

            //Document Tree may be the same for seeral windows
            //We must be sure that we are collecting content from precisely right node
            TreeNode actionNode = docTree;

            pagingHelper.ModifyNextElementPath();

            data = this.template.DataGroups.SelectMany(g =>
                new Selector(actionNode, g.DataTags, g.DataGroupAttributes).Select()).ToList();

            CollectHtmlData(data);
            CollectSnapshots(data);

            //Remove data rows which are already collected
            data.RemoveAll(dr => this.crawlerCache.Contains(dr));

            data.ForEach(dr => dr.ParentDataRowId = this.parentDataRowId);

            data.RemoveAll(dr => dr.DataItems.TrueForAll(di => di.IsInvalid));
            data.RemoveAll(dr => dr.DataItems.Count == 0);

            pagingHelper.RestoreNextElementPath();
        }

        /// <summary>
        /// For each valid image item whose element is found by its path, the element is saved as a
        /// PNG under a new name in the snapshots cache folder and Data is replaced with that file's
        /// URI; if the element is missing or the save returns false, Data is left as it was.
        /// </summary>
        private void CollectSnapshots(List<DataRow> dataRows)
        {
            var dataItems = dataRows.SelectMany(r => r.DataItems)
                .Where(it => it.DataCaptureType == DataCaptureType.Image && !it.IsInvalid).ToList();

            if (!dataItems.Any())
            {
                return;
            }

            ScriptEngine engine = new ScriptEngine(driver);

            foreach (var it in dataItems)
            {
                IWebElement element = engine.GetElement(it.Path);

                if (element != null)
                {
                    try
                    {
                        string actualPath = Locations.GetNewFilename(Locations.SnapshotsCacheFolder, "image", "png");

                        if (driver.SaveElementImage(element, actualPath))
                        {
                            it.Data = new Uri(actualPath).AbsoluteUri;
                        }
                    }
                    catch (Exception exc)
                    {
                        Report(exc.Message);
                        log.Error(exc);
                    }
                }
            }
        }

        /// <summary>
        /// For each valid tag-content item, Data becomes the element's outer HTML passed through
        /// its tag's filter; items whose tag id is not in the template are left unchanged.
        /// </summary>
        private void CollectHtmlData(List<DataRow> dataRows)
        {
            var dataItems = dataRows.SelectMany(r => r.DataItems)
                .Where(it => it.DataCaptureType == DataCaptureType.TagContent && !it.IsInvalid).ToList();

            if (!dataItems.Any())
            {
                return;
            }

            ScriptEngine engine = new ScriptEngine(driver);

            foreach (var item in dataItems)
            {
                var dataTag = this.template.DataGroups.SelectMany(dg => dg.DataTags)
                    .Where(dt => dt.Id == item.DataTagId).FirstOrDefault();

                if (dataTag != null)
                {
                    try
                    {
                        item.Data =
                            DataTag.GetProcessedData(engine.GetOuterHtml(item.Path), dataTag.Filter);
                    }
                    catch (Exception exc)
                    {
                        Report(exc.Message);
                        log.Error(exc);
                    }
                }
            }
        }

        private void CollectSnapshotData(List<DataRow> dataRows)
        {
            var dataItems = dataRows.SelectMany(r => r.DataItems)
                .Where(it => it.DataCaptureType == DataCaptureType.Image && !it.IsInvalid).ToList();

            if (!dataItems.Any())
            {
                return;
            }

            ScriptEngine engine = new ScriptEngine(driver);

            foreach (var item in dataItems)
            {
                try
                {
                    item.Data = "";
                }
                catch (Exception exc)
                {
                    Report(exc.Message);
                    log.Error(exc);
                }
            }
        }

        /// <summary>
        /// When cancelled an empty TreeNode is returned, which has no tag name and so never
        /// triggers recollection in ExecuteElementActions.
        /// </summary>
        private TreeNode GetDocumentTree()
        {
            TreeNode dataNode = new TreeNode();

            if (CrawlingCancelled)
                return dataNode;

            // Frame content is loaded only when some path of some data tag refers to a frame.
            bool hasFrames = PathElement.GetFrames(
                    this.template.DataGroups.SelectMany(g => g.DataTags)
                    .SelectMany(dt => dt.Paths)
                    .Select(pc => pc.Path).ToList())
                    .Count > 0;

            return TreeLoader.GetDocumentTree(driver, hasFrames);
        }

        #endregion Private methods
    }
}
