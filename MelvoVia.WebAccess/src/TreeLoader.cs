/*
 * Builds the page's TreeNode document tree and finds live elements from node paths, handing both
 * jobs to a ScriptEngine built on the given driver. When frames are loaded, a WindowVisitor walks
 * the windows, and a callback attaches each window's tree under the node at that window's path.
 * The first visited window's tree becomes the root. The element lookups log any exception and
 * return null, while the tree loader logs it and rethrows.
 */
using MelvoVia.DataModel.DocumentTree;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenQA.Selenium;

namespace MelvoVia.WebAccess
{
    /// <summary>
    /// The handler below returns false when a window's tree cannot be attached to a parent node.
    /// </summary>
    public delegate bool ProcessFrameWindowHandler(IWebDriver webDriver, string windowPath);
}

namespace MelvoVia.WebAccess.Processor
{
    public static class TreeLoader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Paths with and without frames both go through the same ScriptEngine.GetElement call, and
        /// any failure gives null instead of an exception.
        /// </summary>
        public static IWebElement GetElement(IWebDriver driver, List<PathElement> path)
        {
            IWebElement element = null;
            try 
            {
                ScriptEngine scriptEngine = new ScriptEngine(driver);

                if (!PathElement.HasFrames(path))
                {
                    element = scriptEngine.GetElement(path);
                }
                else
                {
                    element = scriptEngine.GetElement(path);
                }
            }
            catch (Exception ex)
            {
                log.Error("GetElement failed ", ex);
            }

            return element;
        }

        /// <summary>
        /// A failure here, including one caused by a null node, is logged and returns null.
        /// </summary>
        public static IWebElement GetElement(IWebDriver driver, TreeNode node)
        {
            IWebElement element = null;
            try
            {
                ScriptEngine scriptEngine = new ScriptEngine(driver);

                element = scriptEngine.GetElement(node.GetPath());
            }
            catch (Exception ex)
            {
                log.Error("GetElement failed ", ex);
            }

            return element;
        }

        public static TreeNode GetDocumentTree(IWebDriver driver, bool loadFrames)
        {
            // In frame mode this stays null until the callback runs, so it is returned as null if
            // no window is visited.
            TreeNode documentTree = null;

            try
            {
                if (!loadFrames)
                {
                    ScriptEngine scriptEngine = new ScriptEngine(driver);

                    documentTree = scriptEngine.GetDocumentTree();
                }
                else
                {
                    WindowVisitor windowVisitor = new WindowVisitor(driver);
                    windowVisitor.ProcessWindow = new ProcessFrameWindowHandler(
                        delegate (IWebDriver webDriver, string windowPath)
                        {
                            ScriptEngine scriptEngine = new ScriptEngine(driver);
                            TreeNode windowTree = scriptEngine.GetDocumentTree();
                            // Later frames can attach only if the tree holding their path was set
                            // as the root first, so the visit order matters.
                            if (documentTree == null)
                            {
                                documentTree = windowTree;
                            }
                            else
                            {
                                // The window path is parsed and looked up in the root tree, and
                                // the node found there becomes the parent of this window's tree,
                                // linked in both directions.
                                TreeNode parentNode = documentTree.GetTreeNode(PathElement.ParseXcPath(windowPath));
                                if (parentNode != null)
                                {
                                    windowTree.ParentNode = parentNode;
                                    parentNode.ChildNodes.Add(windowTree);
                                }
                                else
                                {
                                    log.Error("Frame tree cannot be loaded. Frame path=" + windowPath);
                                    // If a path doesn't resolve, the handler logs it and returns
                                    // false, and the trees already attached stay in place.
                                    return false;
                                }
                            }
                            return true;
                        }
                    );
                    windowVisitor.Visit();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // The exception is rethrown after logging, so callers see tree-loading failures,
                // unlike the element lookups.
                throw;
            }

            return documentTree;
        }
    }
}
