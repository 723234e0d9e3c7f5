/*
 * Performs a template action on one element of the loaded document tree and classifies how the
 * page responded. PerformAction finds the element, runs the click, script, hover or submit
 * command, waits the template's delay plus 0.2 s, follows any new window and reloads the tree. It
 * then compares URL, history length and tree with their values from before the command to choose
 * between Ok, PartialUpdateExpectingNewPage and NoResponse.
 */
using log4net;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using OpenQA.Selenium;
using OpenQA.Selenium.Interactions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading;

namespace MelvoVia.WebAccess.Processor
{
    public class ElementAction : CrawlerAction
    {
        private TreeNode node;
        public ElementAction(TemplateAction ta, TreeNode node)
            : base(ta)
        {
            this.node = node;
        }

        protected override void PerformAction(IWebDriver driver)
        {
            log.Debug(templateAction.BrowserCommand + " Element: " + PathElement.XPath(node.GetPath()) + ", " + node.GetNodeData());
            // URL, history length, root and path are captured before the command so the checks at
            // the end can tell whether the page navigated or changed.
            int orgHistoryLength = Convert.ToInt32(new ScriptEngine(driver).Execute("return history.length;"));
            var orgUrl = driver.Url;
            TreeNode orgRoot = node.GetRoot();
            List<PathElement> orgPath = node.GetPath();
            IWebElement element = TreeLoader.GetElement(driver, node);
            if (element == null)
            {
                Result = ActionResult.ElementNotFound;
                return;
            }
            // Handles open before the command let SwitchToNewWindow find the tab the command
            // opened.
            ReadOnlyCollection<string> orgWins = driver.WindowHandles;
            string href = node.NodeHRef;
            switch (templateAction.BrowserCommand)
            {
                case BrowserCommand.DoClick:
                    // New-tab mode needs a real href; links starting with javascript are clicked
                    // in place instead.
                    if (templateAction.OpenNewTab && !string.IsNullOrEmpty(href) && !href.StartsWith("javascript"))
                        OpenWindow(driver, href);
                    else
                        PerformWebDriverClick(driver, element, orgPath);
                    break;
                case BrowserCommand.Javascript:
                    ExecuteJavascript(driver, templateAction.Script, element);
                    break;
                case BrowserCommand.MouseOver:
                    Actions action = new Actions(driver);
                    action.MoveToElement(element).Perform();
                    break;
                case BrowserCommand.Submit:
                    element.Submit();
                    break;
            }
            // For example, a Delay of 2 waits 2.2 s.
            Thread.Sleep(TimeSpan.FromSeconds(templateAction.Delay + 0.2));
            SwitchToNewWindow(driver, orgWins);
            TreeNode newRoot = TreeLoader.GetDocumentTree(driver, PathElement.HasFrames(node.GetPath()));
            int historyLength = Convert.ToInt32(new ScriptEngine(driver).Execute("return history.length;"));
            var url = driver.Url;
            // The first time an Update action expected to produce no response leaves both the URL
            // and the history length unchanged, the action is marked confirmed and reported as
            // PartialUpdateExpectingNewPage; the flag stops this check on later runs.
            if (!templateAction.ResponseTypeConfirmed && templateAction.ResponseType == ResponseType.NoResponse &&
                templateAction.ActionType == ActionType.Update && !templateAction.OpenNewTab && orgUrl == url &&
                orgHistoryLength == historyLength)
            {
                templateAction.ResponseTypeConfirmed = true;
                Result = ActionResult.PartialUpdateExpectingNewPage;
            }
            // An unchanged tree and URL override the earlier result with NoResponse.
            if (TreeNode.AreEqual(orgRoot, newRoot) && orgUrl == url && templateAction.ResponseType == ResponseType.NoResponse)
                Result = ActionResult.NoResponse;
        }
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
