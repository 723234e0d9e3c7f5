/*
 * Edits one data tag against a page's document tree, which the AsyncWebDriver supplies. XcPath
 * holds one or more paths, one per line. Each change resolves the first path that matches a node,
 * fetches that node's outer HTML, and derives Data from it according to DataCaptureType;
 * ProcessedData then applies Filter to Data. Mouse clicks in the page arrive through the listener
 * and set or append paths according to the selection mode, and every edit to XcPath is kept in an
 * undo history. Start loads the tag and the tree, and Save writes the edited values back into the
 * same DataTag.
 */
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using MelvoVia.WebAccess;
using System.Text.RegularExpressions;
using MelvoVia.Wpf.Helpers;
using MelvoVia.Utilities;
using MelvoVia.Wpf.Views;
using MelvoVia.Wpf.ViewModels;

namespace MelvoVia.Wpf.ViewModels
{
    public class DataTagEditorViewModel : BaseViewModel
    {
        #region Private Fields
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created only by the driver constructor and set to null again by Dispose, so every use
        /// checks it for null first.
        /// </summary>
        public MouseListener listener;
        private MelvoVia.DataModel.DocumentTree.TreeNode node;
        private TreeNodeViewModel nodeViewModel;
        private string fieldName;
        private DataCaptureType dataCaptureType;
        private string xcPath;
        private string text;
        private string data;
        private string hRef;
        private string imageSources;
        private string filter;
        private bool isWorking;
        private MelvoVia.DataModel.DocumentTree.TreeNode documentTree;
        private AsyncWebDriver driver;

        /// <summary>
        /// Earlier XcPath values in order, newest last. The XcPath setter pushes the old value only
        /// when it is non-empty, and undo pops from the end.
        /// </summary>
        private List<string> history = new List<string>();

        /// <summary>
        /// Each entry puts a regular expression first and a short description after the '#'.
        /// </summary>
        private string[] regexSamples = new string[]
        {
            "ABC(.*?)CDE    # Text between ABC and CDE",
            "[0-9.,]+    # Number",
            "(([a-zA-Z0-9_\\-\\.]+)@([a-zA-Z0-9_\\-\\.]+)\\.([a-zA-Z]{2,5}))    # Email",
            "([0-9-( )]{7,})         # Phone number"
        };

        /// <summary>
        /// Never changed in place, only replaced whole by the NodeViewModel setter, so bindings
        /// learn of changes only through the RootNodes notification.
        /// </summary>
        private ReadOnlyCollection<TreeNodeViewModel> rootNodes = new ReadOnlyCollection<TreeNodeViewModel>(new List<TreeNodeViewModel>());
        #endregion

        #region Public Properties
        private DataTagEditorSelectionMode dataTagEditorSelectionMode;
        /// <summary>
        /// The listener starts only when the mode leaves Off and stops only when it returns to Off.
        /// Switching between the other modes keeps the same listener running, because
        /// MouseClickHandler reads the current mode at each click.
        /// </summary>
        public DataTagEditorSelectionMode DataTagEditorSelectionMode
        {
            get { return dataTagEditorSelectionMode; }

            set
            {
                if (dataTagEditorSelectionMode != value)
                {
                    // The old value is captured before the assignment so the Off-to-active
                    // transition can still be recognised.
                    var oldMode = dataTagEditorSelectionMode;

                    dataTagEditorSelectionMode = value;

                    if (listener != null)
                    {
                        if (dataTagEditorSelectionMode == DataTagEditorSelectionMode.Off)
                        {
                            listener.StopListener();
                        }
                        else if (oldMode == DataTagEditorSelectionMode.Off)
                        {
                            IsWorking = true;

                            // The first callback clears IsWorking once listening has begun; the
                            // second receives the path of each clicked element.
                            listener.StartListener(
                                (s) =>
                                {
                                    IsWorking = false;
                                },
                                MouseClickHandler);
                        }
                    }
                    RaisePropertyChanged(() => DataTagEditorSelectionMode);
                }
            }
        }

        public string[] RegexSamples
        {
            get
            {
                return regexSamples;
            }
            set
            {
                regexSamples = value;
            }
        }

        public string SelectedSample { get; set; }

        public string InputValuesFile { get; set; }

        /// <summary>
        /// This has no notification of its own. It is refreshed by the RaisePropertyChanged(null)
        /// that the DataCaptureType setter raises.
        /// </summary>
        public bool ShowInputValuesFile
        {
            get
            {
                return dataCaptureType == DataCaptureType.InputValues;
            }
        }

        public MelvoVia.DataModel.DocumentTree.TreeNode Node
        {
            get
            {
                return node;
            }
            set
            {
                node = value;
                // Rebuilds the wrapper for the new node. The NodeViewModel setter then replaces
                // RootNodes, so the tree view always shows the current node as its single root, or
                // nothing when it is null.
                NodeViewModel = node == null ? null : new TreeNodeViewModel(node);
            }
        }


        public TreeNodeViewModel NodeViewModel
        {
            get { return nodeViewModel; }

            set
            {
                nodeViewModel = value;

                if (nodeViewModel != null)
                {
                    rootNodes = new ReadOnlyCollection<TreeNodeViewModel>(
                        new List<TreeNodeViewModel>(new TreeNodeViewModel[] { nodeViewModel }));
                }
                else
                {
                    rootNodes = new ReadOnlyCollection<TreeNodeViewModel>(new List<TreeNodeViewModel>());
                }
                RaisePropertyChanged(() => RootNodes);
            }
        }

        public ReadOnlyCollection<TreeNodeViewModel> RootNodes
        {
            get
            {
                return rootNodes;
            }
        }


        public string FieldName
        {
            get
            {
                return fieldName;
            }
            set
            {
                if (fieldName != value)
                {
                    fieldName = value;
                    RaisePropertyChanged(() => FieldName);
                }
            }
        }

        public DataCaptureType DataCaptureType
        {
            get
            {
                return dataCaptureType;
            }
            set
            {
                if (dataCaptureType != value)
                {
                    dataCaptureType = value;
                    // When no node is resolved yet, RefreshData leaves Data as it is, so switching
                    // type only re-derives Data once a path has matched.
                    RefreshData(); // sets data
                    // Passing null notifies every property, which also covers derived ones such as
                    // ShowInputValuesFile.
                    this.RaisePropertyChanged(null);
                }
            }
        }

        /// <summary>
        /// Lines are separated by Environment.NewLine, the same separator Start joins with and
        /// RefreshDataTag and Save split on. Any real change goes through history and a full
        /// refresh, including changes from undo, expand, node selection and mouse clicks.
        /// </summary>
        public string XcPath
        {
            get
            {
                return xcPath;
            }
            set
            {
                if (xcPath != value)
                {
                    if (string.IsNullOrEmpty(xcPath) == false)
                    {
                        history.Add(xcPath);
                    }

                    xcPath = value;
                    RaisePropertyChanged(() => XcPath);

                    // Resolution needs documentTree and driver, which Start or OnAttached provide
                    // through their callbacks.
                    RefreshDataTag(null);
                }
            }
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                if (text != value)
                {
                    text = value;
                    RaisePropertyChanged(() => Text);
                }
            }
        }

        public string Data
        {
            get
            {
                return data;
            }
            set
            {
                if (data != value)
                {
                    data = value;
                    RaisePropertyChanged(() => Data);
                    // DataLinesCount is computed from Data, so it is notified together with it.
                    // ProcessedData is not notified here; RefreshData raises it.
                    RaisePropertyChanged(() => DataLinesCount);
                }
            }
        }

        public int DataLinesCount
        {
            get
            {
                if (string.IsNullOrEmpty(Data) == false)
                {
                    // Splitting on both CR and LF with empty entries removed counts only non-blank
                    // lines. For example, "a\r\n\r\nb" gives 2.
                    return Data.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                }

                return 0;
            }
        }

        public string HRef
        {
            get
            {
                return hRef;
            }
            set
            {
                if (hRef != value)
                {
                    hRef = value;
                    RaisePropertyChanged(() => HRef);
                }
            }
        }

        /// <summary>
        /// This raises no notification. The value shows up through the RaisePropertyChanged(null)
        /// in the HTML callback of RefreshDataTag.
        /// </summary>
        public string ImageSources
        {
            get
            {
                return imageSources;
            }
            set
            {
                imageSources = value;
            }
        }

        /// <summary>
        /// This is cleared at the start of each RefreshDataTag and filled when the outer HTML
        /// arrives.
        /// </summary>
        public string Html
        {
            get;
            set;
        }

        public string GroupXPath { get; set; }

        public bool ShowCommonPath { get; set; }

        public string Filter
        {
            get
            {
                return filter;
            }
            set
            {
                if (filter != value)
                {
                    filter = value;
                    RaisePropertyChanged(() => Filter);
                    // ProcessedData is computed from Filter, so it must be re-notified whenever
                    // Filter changes.
                    RaisePropertyChanged(() => ProcessedData);
                }
            }
        }

        public string ProcessedData 
        {
            get
            {
                // This is recomputed on every read, with no cache.
                return MelvoVia.DataModel.Wrapper.DataTag.GetProcessedData(Data, Filter);
            }
        }
        public bool Required { get; set; }

        public bool AllowHiddenState { get; set; }

        public bool IsWorking
        {
            get { return isWorking; }
            // It notifies on every assignment, even when the value is unchanged.
            set
            {
                isWorking = value;
                RaisePropertyChanged(() => IsWorking);
            }
        }

        public MelvoVia.DataModel.DocumentTree.TreeNode DocumentTree
        {
            get
            {
                return documentTree;
            }
            set
            {
                documentTree = value;
            }
        }

        #endregion

        #region Public Methods
        #endregion

        #region Commands
        public ICommand ExpandXpathCommand
        {
            get
            {
                // Each read builds a new command that can always execute; the other command
                // properties follow the same pattern.
                return new DelegateCommand(
                    obj => (true),
                    ExecuteExpandXpathCommand);
            }
        }

        /// <summary>
        /// Moves the selection to the parent element by dropping the last path element. For
        /// example, a/b/c becomes a/b. A single-element path is kept as it is, so the setter does
        /// not fire and only RefreshData runs.
        /// </summary>
        private void ExecuteExpandXpathCommand(object obj)
        {
            var path = PathElement.ParseXcPath(XcPath);
            if (path.Count > 1)
            {
                path.RemoveAt(path.Count - 1);
            }
            XcPath = PathElement.XcPath(path);
            // The setter has already resolved Node synchronously, but for the Html type, Data
            // stays empty here until the outer HTML callback arrives.
            RefreshData();
            this.RaisePropertyChanged(null);
        }

        public ICommand UndoXpathCommand
        {
            get
            {
                return new DelegateCommand(
                    obj => (true),
                    ExecuteUndoXpathCommand);
            }
        }


        /// <summary>
        /// Order matters here. The index is taken before the assignment, and the assignment itself
        /// pushes the current path onto history. RemoveRange then drops both the restored entry and
        /// that push. Example: history [a, b] with current c gives index 1; the setter makes it [a,
        /// b, c], and RemoveRange(1, 2) leaves [a].
        /// </summary>
        private void ExecuteUndoXpathCommand(object obj)
        {
            // With an empty history, nothing changes.
            if (history.Count > 0)
            {
                int index = history.Count - 1;
                XcPath = history[index];
                history.RemoveRange(index, history.Count - index);

                RefreshData();
                this.RaisePropertyChanged(null);
            }
        }


        public ICommand RefreshCommand
        {
            get
            {
                return new DelegateCommand(
                    obj => (true),
                    ExecuteRefreshCommand);
            }
        }


        private void ExecuteRefreshCommand(object obj)
        {
           
            // The refresh and full notification run inside the UIAction delegate, like the mouse
            // and close handlers.
            UIAction.Invoke(() =>
            {
                RefreshData();
                this.RaisePropertyChanged(null);
            });
            
        }

        public ICommand SelectNodeCommand
        {
            get
            {
                return new DelegateCommand(
                    obj => (true),
                    ExecuteSelectNodeCommand);
            }
        }


        /// <summary>
        /// This is the tag name of text nodes. Selecting one selects its enclosing element instead.
        /// </summary>
        private static string TEXT_ELEMENT = "#text";

        /// <summary>
        /// The argument comes from the bound tree view and is ignored if it is not a
        /// TreeNodeViewModel. An empty path leaves XcPath untouched.
        /// </summary>
        private void ExecuteSelectNodeCommand(object obj)
        {
            TreeNodeViewModel nodeViewModel = obj as TreeNodeViewModel;

            if (nodeViewModel != null)
            {

                bool tookParentOfText = false;

                if (nodeViewModel.Node.TagName == TEXT_ELEMENT)
                {
                    // A text node with no parent stays selected itself and uses the default
                    // GetPath.
                    if (nodeViewModel.Parent != null) // does not have sense for parent none.
                    {
                        nodeViewModel = nodeViewModel.Parent;
                        tookParentOfText = true;
                    }
                }

                List<PathElement> path = nodeViewModel.Node.GetPath();

                if (path.Count > 0)
                {
                    if (tookParentOfText)
                    {
                        // When the parent of a text node was taken, its path is built again with
                        // these explicit GetPath arguments instead of the default ones.
                        path = nodeViewModel.Node.GetPath(false, false, true);
                    }

                    XcPath = PathElement.XcPath(path);
                    RefreshData();
                    this.RaisePropertyChanged(null);
                }
            }
        }
        #endregion

        #region Attach

        /// <summary>
        /// Save before Start writes into this default instance.
        /// </summary>
        private DataTag dataTag = new DataTag();

        /// <summary>
        /// With no driver or listener, this instance cannot resolve paths or track mouse clicks.
        /// </summary>
        public DataTagEditorViewModel()
        {

        }

        public DataTagEditorViewModel(AsyncWebDriver asyncWebDriver)
        {
            this.driver = asyncWebDriver;
            // The listener shares the driver, so clicks report paths in the same page the tree
            // comes from.
            listener = new MouseListener(driver);
        }

        /// <summary>
        /// FieldName and the group path are set at once; everything else waits for the document
        /// tree callback. Without a driver, IsWorking stays true. GroupXPath is set only for a list
        /// group with more than one tag, and it is the length threshold that AutoAddAlternativePath
        /// compares against.
        /// </summary>
        public void Start(DataTag dataTag)
        {
            this.dataTag = dataTag;

            FieldName = dataTag.FieldName;

            ShowCommonPath = (dataTag.DataGroup.IsList && dataTag.DataGroup.DataTags.Count > 1);

            if (ShowCommonPath)
            {
                GroupXPath = MelvoVia.DataModel.DocumentTree.PathElement.XcPath(DataModel.Wrapper.DataTag.GetCommonPath(dataTag.DataGroup.DataTags));
            }

            IsWorking = true;

            if (driver != null)
            {
                driver.GetDocumentTree(
                s =>
                {
                    IsWorking = false;
                    documentTree = s as MelvoVia.DataModel.DocumentTree.TreeNode;

                    // Order matters. The capture type is set first, then the saved Data. XcPath
                    // goes last because its setter resolves the paths in the freshly loaded tree
                    // and replaces Data with live values from the page.
                    DataCaptureType = dataTag.DataCaptureType; // sets data

                    string xpath = string.Empty;
                    
                    foreach (PathContainer path in dataTag.Paths)
                    {
                        // Paths are joined with NewLine and no trailing separator. For example, p1
                        // and p2 give p1 + NewLine + p2.
                        xpath += string.IsNullOrEmpty(xpath) ? path.XcPath : Environment.NewLine + path.XcPath;
                    }

                    Filter = dataTag.Filter;
                    
                    InputValuesFile = dataTag.InputValuesFile;

                    Data = dataTag.Data;

                    Required = dataTag.Required;

                    AllowHiddenState = dataTag.AllowHiddenState;

                    XcPath = xpath;
                });
            }
        }

        /// <summary>
        /// Clears Node and Html, then parses every line before any lookup. A parse error shows its
        /// message and leaves Node null. The first line that resolves to a node wins: its outer
        /// HTML is requested asynchronously and later lines are not looked up. If no line resolves,
        /// Node ends up null and Data is not re-derived. callBack runs only after the HTML has
        /// arrived; the XcPath setter passes null.
        /// </summary>
        private void RefreshDataTag(Action callBack)
        {
            Node = null;
            Html = string.Empty;
     

            List<PathContainer> paths = new List<PathContainer>();
            try
            {

                foreach (var path in Regex.Split(XcPath, Environment.NewLine))
                {
                    paths.Add(new PathContainer(PathElement.ParseXcPath(path)));
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox.Invoke(ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
                return;
            }

            foreach (var path in paths)
            {
                Node = documentTree.GetTreeNode(path.Path);
                if (Node != null)
                {
                    // The node is captured so the asynchronous callback can tell whether it still
                    // belongs to the current XcPath.
                    var requestedNode = Node;
                    var nodePath = Node.GetPath();

                    driver.GetOuterHtml(new List<List<PathElement>>() { nodePath },
                    s =>
                    {
                        // A later XcPath change has reset or replaced Node, so this result is
                        // stale and that change's own refresh applies.
                        if (Node != requestedNode)
                        {
                            return;
                        }
                        List<string> outerHtmlList = s as List<string>;
                        if (outerHtmlList != null && outerHtmlList.Count == 1)
                        {
                            // Only a reply with exactly one HTML string updates Html. Otherwise
                            // the previous, already cleared, value stays.
                            Html = outerHtmlList[0];
                            if (DataCaptureType == DataCaptureType.Html)
                            {
                                Data = Html;
                            }
                        }

                        // The link and image source come from the tree node, not from the fetched
                        // HTML.
                        HRef = Node.NodeHRef;
                        ImageSources = Node.NodeSource;

                        RefreshData();
                     
                        this.RaisePropertyChanged(null);
                        if (callBack != null)
                        {
                            callBack();
                        }

                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Re-derives Data from Node for the current capture type and does nothing when Node is
        /// null. InputValues keeps whatever Data already holds. Data and ProcessedData are raised
        /// explicitly because the Data setter skips unchanged values and never notifies
        /// ProcessedData.
        /// </summary>
        private void RefreshData()
        {
            if (Node != null)
            {
                switch (DataCaptureType)
                {
                    case DataCaptureType.ElementText:
                    case DataCaptureType.ElementValue:
                    case DataCaptureType.AttributeClass:
                    case DataCaptureType.AttributeHRef:
                    case DataCaptureType.AttributeSrc:
                    case DataCaptureType.AttributeHeightWidth:
                    case DataCaptureType.AttributeAlt:

                        Data = Node.GetNodeData(DataCaptureType);
                        break;
                    case DataCaptureType.Html:
                        Data = Html;
                        break;

                    case DataCaptureType.InputValues:
                        break;
                }

                this.RaisePropertyChanged(() => Data);
                this.RaisePropertyChanged(() => ProcessedData);
            }
        }




        /// <summary>
        /// Fetches the tree again on every attach and restarts the listener if a selection mode is
        /// active, since OnDetached stopped it. This uses the one-callback StartListener, so
        /// IsWorking is cleared here instead. It requires the driver constructor.
        /// </summary>
        public override void OnAttached()
        {
            driver.GetDocumentTree(t =>
            {
                documentTree = t as MelvoVia.DataModel.DocumentTree.TreeNode;
                IsWorking = false;

                if (listener != null && DataTagEditorSelectionMode != DataTagEditorSelectionMode.Off)
                {
                    listener.StartListener(MouseClickHandler);
                }
            });

            base.OnAttached();
        }



        /// <summary>
        /// Runs through UIAction and dispatches on the mode current at click time. Any exception
        /// from the path handlers is shown as a message instead of being propagated.
        /// </summary>
        private void MouseClickHandler(string xpath)
        {
            UIAction.Invoke(() =>
            {
                try
                {

                    switch (DataTagEditorSelectionMode)
                    {
                        case DataTagEditorSelectionMode.Set:
                            SetPath(xpath);
                            break;
                        case DataTagEditorSelectionMode.AutoAdd:
                            AutoAddAlternativePath(xpath);
                            break;
                        case DataTagEditorSelectionMode.Add:
                            AddAlternativePath(xpath);
                            break;
                        case DataTagEditorSelectionMode.Off:
                            break;
                    }
                }

                catch (Exception ex)
                {
                    ShowMessageBox.Invoke(ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
                }
            });

        }

        /// <summary>
        /// Keeps the group's common prefix and appends the rest of the clicked node's own path,
        /// cutting by element count. For example, a common path of 3 elements and a node path of 5
        /// give the common 3 plus the node's last 2. The leading elements are dropped whether or
        /// not they match. When the node path is not longer than the common path, the clicked xpath
        /// is added unchanged.
        /// </summary>
        public void AutoAddAlternativePath(string xpath)
        {
            List<PathElement> path = PathElement.ParseXcPath(xpath);

            MelvoVia.DataModel.DocumentTree.TreeNode treeNode = this.documentTree.GetTreeNode(path);

            if (treeNode != null)
            {
                List<PathElement> commonPath = DataModel.Wrapper.DataTag.GetCommonPath(dataTag.DataGroup.DataTags);

                List<PathElement> combinedPath = new List<PathElement>();
                combinedPath.AddRange(commonPath);

                // remove common path from current node path
                List<PathElement> currentNodePath = treeNode.GetPath();
                if (currentNodePath.Count > commonPath.Count)
                {
                    currentNodePath.RemoveRange(0, commonPath.Count);
                    combinedPath.AddRange(currentNodePath);

                    string alternativePath = PathElement.XcPath(combinedPath);
                    // The combined path is added only if GroupXPath was set and is shorter than
                    // it. Otherwise the click adds nothing and shows no message.
                    if (alternativePath != null && GroupXPath != null && GroupXPath.Length < alternativePath.Length)
                    {
                        AddPath(alternativePath);
                        return;
                    }
                }
                else
                {
                    AddPath(xpath);
                    return;
                }
            }
            else
            {
                ShowMessageBox.Invoke("Element not found in the document tree " + xpath, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Adds the tree's own form of the path for the clicked node, as returned by GetPath,
        /// rather than the clicked string.
        /// </summary>
        public void AddAlternativePath(string xpath)
        {
        
            List<PathElement> path = PathElement.ParseXcPath(xpath);

            MelvoVia.DataModel.DocumentTree.TreeNode treeNode = this.documentTree.GetTreeNode(path);

            if (treeNode != null)
            {
                path = treeNode.GetPath();
                AddPath(PathElement.XcPath(path));
            }
            else
            {
                ShowMessageBox.Invoke("Element not found in the document tree " + xpath, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Duplicates are detected by exact string match against the existing lines. Appending goes
        /// through the XcPath setter, so it is recorded in history and triggers a refresh.
        /// </summary>
        private void AddPath(string xpath)
        {
            // An empty XcPath splits into one empty line, so the first path is appended without a
            // leading separator.
            var list = new List<string>(Regex.Split(this.XcPath, Environment.NewLine));
            if (!list.Contains(xpath))
            {
                // only if not exists append to the list
                this.XcPath = this.XcPath + (string.IsNullOrEmpty(this.XcPath) ? xpath : Environment.NewLine + xpath);
            }
            else
            {
                ShowMessageBox.Invoke("Path already exists", MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Replaces all lines with the tree's form of the clicked node's path. The previous value
        /// goes to history, so undo can restore it.
        /// </summary>
        public void SetPath(string xpath)
        {
            List<PathElement> path = PathElement.ParseXcPath(xpath);

            MelvoVia.DataModel.DocumentTree.TreeNode treeNode = this.documentTree.GetTreeNode(path);

            if (treeNode != null)
            {
                path = treeNode.GetPath();
                this.XcPath = PathElement.XcPath(path);
            }
            else
            {
                ShowMessageBox.Invoke("Element not found in the document tree " + xpath, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// The listener is stopped but kept, so a later OnAttached can restart it.
        /// </summary>
        public override void OnDetached()
        {
            if (listener != null)
            {
                listener.StopListener();
            }

            base.OnDetached();
        }
        #endregion

        /// <summary>
        /// The listener is stopped and released only when a driver is also present.
        /// </summary>
        public override void Dispose()
        {
            if (listener != null && driver != null)
            {
                listener.StopListener();
                listener = null;
            }
            base.Dispose();

        }

        #region Cancel Command
        public ICommand CancelCommand
        {
            get
            {
                return new DelegateCommand(
                    obj => (true),
                    ExecuteCancelCommand);
            }
        }
        private void ExecuteCancelCommand(object obj)
        {

            BackToEdit();
        }
        /// <summary>
        /// Closes the view without writing anything back. Save also ends here after copying its
        /// values.
        /// </summary>
        private void BackToEdit()
        {
            UIAction.Invoke(()=> {
                CloseView.Invoke();
            });
            
        }

        #endregion

        #region SaveDataTagCommand
        public ICommand SaveDataTagCommand
        {
            get
            {
                return new DelegateCommand(
                    obj => (true),
                    ExecuteSaveDataTagCommand);
            }
        }


        /// <summary>
        /// Every line is parsed before anything is assigned, so a parse error shows its message,
        /// leaves the tag unchanged and keeps the view open. ImageSources, Html and GroupXPath are
        /// not written back. Without a tag, the view just closes.
        /// </summary>
        public void ExecuteSaveDataTagCommand(object obj)
        {
            try
            {

                if (dataTag != null)
                {
                    List<PathContainer> paths = new List<PathContainer>();

                    foreach (var path in Regex.Split(this.XcPath, Environment.NewLine))
                    {
                        paths.Add(new PathContainer(PathElement.ParseXcPath(path)));
                    }
                    dataTag.Paths = paths;
                    dataTag.DataCaptureType = DataCaptureType;

                    dataTag.InputValuesFile = InputValuesFile;
                    dataTag.Filter = Filter;
                    dataTag.HRef = HRef;
                    dataTag.Data = Data;
                    dataTag.Required = Required;
                    dataTag.AllowHiddenState = AllowHiddenState;
                    dataTag.FieldName = FieldName;
                }

                BackToEdit();
            }
            catch (Exception ex)
            {
                ShowMessageBox.Invoke(ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        #region GetInputValuesFileCommand
        public ICommand GetInputValuesFileCommand
        {
            get
            {
                return new DelegateCommand(
                    obj => (CanGetInputValuesFileCommand()),
                    ExecuteGetInputValuesFileCommand);
            }
        }

        private bool CanGetInputValuesFileCommand()
        {
            return true;
        }

        private void ExecuteGetInputValuesFileCommand(object obj)
        {
            // Only .txt files are offered. The auto-property does not notify on its own, so the
            // callback raises the change itself.
            ShowOpenFileDialog.Invoke("Text|*.txt", null,
                fileName =>
                {
                    InputValuesFile = fileName;
                    RaisePropertyChanged(() => InputValuesFile);
                });
        }
    
        #endregion

        #endregion

        /// <summary>
        /// This does nothing when there is no listener, for example after Dispose or with the
        /// parameterless constructor.
        /// </summary>
        public void HideSelectedElement()
        {
            if (this.listener != null)
            {
                listener.HideSelection(null);
            }
        }
    }
}
