/*
 * Runs the template editor: it drives a visible browser through AsyncWebDriver, listens for clicks
 * on page elements through MouseListener, and turns each click into data tags, data groups or
 * template actions on the active Template. Start loads the project's start page, then starts the
 * listener and fetches a document tree, and RefreshDataTags resolves every tag's stored paths
 * against that tree. Clicks flow through MouseClickHandler, AddSelectedElement and
 * AddSelectedNode, which dispatches on TemplateEditorMode. Performing an action stops the
 * listener, types any input strings, runs a CrawlerAction, pushes a TemplateEditorState onto
 * NavigationHistory, switches templates, then reloads the tree and restarts the listener, while
 * Restore walks that history back. The observable collections mirror ActiveTemplate's lists and
 * documentTree is shared by every lookup, so each add or remove here updates both sides.
 */
using MelvoVia.DataAccess;
using MelvoVia.DataModel.Browser;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Utilities;
using MelvoVia.WebAccess;
using MelvoVia.WebAccess.Processor;
using MelvoVia.Wpf.Helpers;
using MelvoVia.Wpf.Models;
using MelvoVia.Wpf.Views;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace MelvoVia.Wpf.ViewModels
{
    public class TemplateEditorViewModel: BaseViewModel
    {
        /// <summary>
        /// Logger for the declaring type; most catch blocks below log here instead of rethrowing.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set true before each asynchronous browser round-trip and cleared in its callback;
        /// RestoreFromTemplateAction refuses to run while it is true.
        /// </summary>
        private bool isWorking;
        public bool IsWorking
        {
            get { return isWorking; }
            set { 
                if(isWorking != value)
                {
                    isWorking = value;
                    RaisePropertyChanged(() => IsWorking);
                }
            }
        }

        /// <summary>
        /// Holds no state of its own: both accessors go through the GetTopMostWindow and
        /// SetTopMostWindow delegates, which must be assigned before the property is read or
        /// written.
        /// </summary>
        public bool TopMost
        {
            get {
                return GetTopMostWindow.Invoke();
            }
            set{
                SetTopMostWindow.Invoke(value);
            }
        }
        /// <summary>
        /// Computed from DataGroups, so it raises no change notice itself; AddDataGroup and
        /// ExecuteRemoveDataGroup raise it after changing the group list. With one group or none it
        /// is false.
        /// </summary>
        public bool GroupSelectorVisible
        {
            get
            {
                return DataGroups != null && DataGroups.Count > 1;
            }
      
        }

        private bool actionsListVisible;
        /// <summary>
        /// Unlike the other setters this raises a change even when the value is unchanged. Start
        /// loads it from app settings, Dispose saves it back, and SetActiveTemplate forces it on
        /// for templates that have actions but no tags.
        /// </summary>
        public bool ActionsListVisible
        {
            get { return actionsListVisible; }
            set {
                    actionsListVisible = value; 
                    RaisePropertyChanged(() => ActionsListVisible);
            }
        }

        /// <summary>
        /// Grouped view over DataTags, recreated by each SetActiveTemplate; RefreshDataTagListView
        /// sets its sort order by group priority, then tag priority.
        /// </summary>
        public ExtendedListCollectionView DataTagListView { get; set; }

       
        /// <summary>
        /// Flat list of every tag across all groups of ActiveTemplate; AddContent and AddIterator
        /// add to both this and the owning group's list, so the two stay in step.
        /// </summary>
        public ObservableCollection<DataTag> DataTags { get; set; }

        /// <summary>
        /// Observable copy of ActiveTemplate.DataGroups; every add, remove or reorder here is
        /// paired with the same change on the template's list.
        /// </summary>
        public ObservableCollection<DataGroup> DataGroups { get; set; }

        

        /// <summary>
        /// Observable copy of ActiveTemplate.TemplateActions, re-sorted by ActionType after each
        /// add so actions of one type sit together.
        /// </summary>
        public ObservableCollection<TemplateAction> TemplateActions { get; set; }

        /// <summary>
        /// Snapshot pushed onto NavigationHistory when an action changes the page: the browser
        /// state captured just before the action, and the action itself, whose Template is the one
        /// to return to.
        /// </summary>
        public class TemplateEditorState
        {
            public BrowserState BrowserState { get; set; }
            public TemplateAction TemplateAction { get; set; }
        }

        /// <summary>
        /// Used as a stack: the last element is the most recent navigation, read by
        /// RestoreFromTemplateAction and by a performed BrowserBack action.
        /// </summary>
        private ObservableCollection<TemplateEditorState> navigationHistory = new ObservableCollection<TemplateEditorState>();
        public ObservableCollection<TemplateEditorState> NavigationHistory { 
            get { return navigationHistory; }
            set { navigationHistory = value; }
        }

        /// <summary>
        /// Newest page first: UpdatePageInfo inserts at index 0 and going back removes the first
        /// entry.
        /// </summary>
        private ObservableCollection<PageInfo> pageTitles = new ObservableCollection<PageInfo>();
        public ObservableCollection<PageInfo> PageTitles
        {
            get { return pageTitles; }
            set { pageTitles = value; }
        }
       

        /// <summary>
        /// The group that receives tags created by AddContent; SetActiveGroup picks it, and
        /// AddSelectedElement fills it in when it is null.
        /// </summary>
        public DataGroup ActiveDataGroup { 
            get {
                return activeGroup;
            } 
            set {
                if(activeGroup != value)
                {
                    activeGroup = value;
                    RaisePropertyChanged(() => ActiveDataGroup);
                }
            }
        }

        private TemplateEditorTab activeTab;
        /// <summary>
        /// A tab change re-sorts the tag view and then notifies every property, since
        /// RaisePropertyChanged(null) means all bindings re-read.
        /// </summary>
        public TemplateEditorTab ActiveTab 
        {
            get  
            {
                return activeTab;
            }          
            set  
            {
                if(activeTab != value){
                    activeTab = value;
                    RefreshDataTagListView();
                    RaisePropertyChanged(null);
                }
            } 
        }
     
        
        /// <summary>
        /// Replaced by SetActiveTemplate whenever navigation moves into a child template or back to
        /// a parent.
        /// </summary>
        public Template ActiveTemplate{get;set;}

        /// <summary>
        /// Raised after the start page's tree is loaded, after a performed action reloads the tree,
        /// and after a restore finishes.
        /// </summary>
        public event Action WorkComplete;

        private TemplateEditorMode templateEditorMode;
        /// <summary>
        /// Switching from Off to any other mode fetches a fresh tree before the listener restarts,
        /// so the first click resolves against the current page; switching to Off stops the
        /// listener; moving between two non-Off modes only stores the value. Before Start creates
        /// the listener, the mode is just stored.
        /// </summary>
        public TemplateEditorMode TemplateEditorMode
        {
            get
            {
                return templateEditorMode;
            }
            set
            {
                if (templateEditorMode != value)
                {
                    var oldMode = templateEditorMode;
                    templateEditorMode = value;
                    if(listener != null)
                    {
                        if (templateEditorMode != TemplateEditorMode.Off)
                        {
                            if (oldMode == TemplateEditorMode.Off)
                            {
                                IsWorking = true;
                                driver.GetDocumentTree(s => {
                                    documentTree = s as TreeNode;
                                    IsWorking = false;
                                    // Checked again inside the callback because Dispose can null
                                    // the listener while the tree request is still pending.
                                    if (listener != null)
                                    {
                                        listener.StartListener(MouseClickHandler);
                                    }
                                    RefreshDataTags(documentTree);
                                });
                            }
                        }
                        else
                        {
                            listener.StopListener();
                        }
                    }

                    RaisePropertyChanged(() => TemplateEditorMode);
                    // IsSettingPrompt is derived from the mode and has no setter, so its change is
                    // raised here.
                    RaisePropertyChanged(() => IsSettingPrompt);
                }
            }
        }

        public bool IsSettingPrompt
        {
            get { return TemplateEditorMode == TemplateEditorMode.Prompt; }
        }

        private DataGroup activeGroup;

        /// <summary>
        /// Set by Start; supplies the project, its start URL, cookies, template and the file it is
        /// saved to.
        /// </summary>
        protected ProjectContext projectContext;

        /// <summary>
        /// The visible browser; every page read, action and thumbnail goes through it.
        /// </summary>
        private AsyncWebDriver driver;

        /// <summary>
        /// Separate browser started only by the silent data command; replaced on each start and
        /// disposed in Dispose.
        /// </summary>
        private AsyncWebDriver headlessDriver;

        /// <summary>
        /// Created in Start and set to null in Dispose, so every use below checks it for null
        /// first.
        /// </summary>
        public MouseListener listener;

        /// <summary>
        /// Latest snapshot of the page's DOM; null until the first GetDocumentTree callback and
        /// replaced after every page change.
        /// </summary>
        private TreeNode documentTree;
        public TreeNode DocumentTree 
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

        /// <summary>
        /// Maps a DataTag Id to the full path of the node that tag last resolved to; rebuilt by
        /// each RefreshDataTags, and CreateCrawlerAction tries it before the tag's stored paths.
        /// </summary>
        private Dictionary<Guid, List<PathElement>> actualPaths = new Dictionary<Guid, List<PathElement>>();
        public Dictionary<Guid, List<PathElement>> ActualPaths 
        {
            get
            {
                return actualPaths;
            }
            set
            {
                actualPaths = value;
            }
        }

        /// <summary>
        /// Leaves driver unset; members that check driver for null then skip their browser calls.
        /// </summary>
        protected TemplateEditorViewModel()
        {

        }

        /// <summary>
        /// Marked as working until Start's page load and first tree fetch complete.
        /// </summary>
        public TemplateEditorViewModel(AsyncWebDriver asyncWebDriver)
        {
            driver = asyncWebDriver;
            IsWorking = true;
        }

        /// <summary>
        /// Order matters: SetActiveTemplate runs before the listener exists, so its switch to Auto
        /// mode only stores the mode and fetches nothing; the listener and the first tree fetch
        /// start in the page-load success callback instead.
        /// </summary>
        public void Start(ProjectContext projectContext)
        {
            this.projectContext = projectContext;
            var appSettings = AppSettingsAccess.Read();
            if(appSettings != null && appSettings.TemplateEditorSettings != null) {
                ActionsListVisible = appSettings.TemplateEditorSettings.ActionsListVisible;
            }

            // Static setting, so it affects every tree walk in the process, not just this editor.
            WindowVisitor.SkipFrames = projectContext.Project.IgnoreCrossDomainFrames;
            SetActiveTemplate(projectContext.Project.Template);
            listener = new MouseListener(driver);
            IsWorking = true;
            driver.InitStartPage(
                projectContext.Project.StartUrl,
                projectContext.Project.DomainCookiesHandling,
                projectContext.Project.Cookies,
                projectContext.Project.Template.Delay,
                (u) => {
                    if (listener != null)
                    {
                        listener.StartListener(MouseClickHandler);
                        driver.GetDocumentTree(s => {
                            documentTree = s as TreeNode;
                            IsWorking = false;
                            RefreshDataTags(documentTree);
                            UpdatePageInfo(ActionType.Link);
                            if (WorkComplete != null)
                            {
                                WorkComplete();
                            }
                        });
                    }
                },
                (s) => {
                    IsWorking = false;
                }
            );
        }
        /// <summary>
        /// Rebuilds every collection from the given template: groups ordered by Priority, actions
        /// sorted by ActionType, tags flattened in the template's group order. It then starts a row
        /// recount, re-sorts the view, picks the active group, resets tab and mode, and clears
        /// ActualPaths. Used for start, for navigating into a child template, for going back, and
        /// by ClearTemplate.
        /// </summary>
        protected void SetActiveTemplate(Template template)
        {
            ActiveTemplate = template;
            DataGroups = new ObservableCollection<DataGroup>(template.DataGroups.OrderBy(dg => dg.Priority));
            TemplateActions = new ObservableCollection<TemplateAction>(template.TemplateActions);
            TemplateActions.Sort((a, b) => a.ActionType.CompareTo(b.ActionType));
            DataTags = new ObservableCollection<DataTag>(template.DataGroups.SelectMany(g => g.DataTags));

            // A new view is built over the new DataTags list, so bindings only see it after the
            // property-changed notice at the end.
            DataTagListView = new ExtendedListCollectionView(DataTags);
            DataTagListView.GroupDescriptions.Add(new PropertyGroupDescription("DataGroup"));

            RefreshDataGroupsRowCount();
            RefreshDataTagListView();
            SetActiveGroup();
            ActiveTab = TemplateEditorTab.DataTags;
            // If the previous mode was Off and the listener exists, this also triggers a tree
            // fetch and listener restart through the mode setter.
            TemplateEditorMode = TemplateEditorMode.Auto;
            ActualPaths = new Dictionary<Guid, List<PathElement>>();

            // A template with actions but no tags, such as a freshly entered child template
            // holding only navigation, opens with the actions list shown.
            if(!DataTags.Any() && TemplateActions.Any())
            {
                ActionsListVisible = true;
            }

            RaisePropertyChanged(null);
        }

        /// <summary>
        /// Link and Iterator actions fetch the new page's info, merge its cookies into the project
        /// and push its title at the front; BrowserBack pops the front title; all other action
        /// types leave the titles alone.
        /// </summary>
        private void UpdatePageInfo(ActionType actionType)
        {
            switch (actionType)
            {
                case ActionType.Link:
                case ActionType.Iterator:
                    driver?.GetPageInfo((pi) => {
                        var pageInfo = (PageInfo)pi;
                        projectContext.Project.AddCookies(pageInfo.DomainCookies);
                        PageTitles.Insert(0, pageInfo);
                    });
                    break;
                case ActionType.BrowserBack:
                    if(PageTitles.Any())
                    {
                        PageTitles.Remove(PageTitles.First());
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// For each tag, the stored paths are tried in order and the first that resolves wins; no
        /// match marks the tag invalid. Only when every tag in a group fails does the Selector
        /// fallback run: it takes the first row having one item per tag and at least one valid
        /// item. Example: a 3-tag group with all paths broken skips rows with 2 items and rebinds
        /// all three tags to the nodes of the first 3-item row.
        /// </summary>
        public void RefreshDataTags(TreeNode dtree)
        {
            if(dtree == null)
            {
                return;
            }
            // Starting from an empty map keeps tags that no longer resolve from keeping a path
            // from an earlier page.
            ActualPaths = new Dictionary<Guid, List<PathElement>>();
            foreach (var dg in ActiveTemplate.DataGroups.Where(g => g.DataTags.Any()))
            {
                foreach (var dt in dg.DataTags)
                {
                    TreeNode node = null;
                    foreach (PathContainer pt in dt.Paths)
                    {
                        node = dtree.GetTreeNode(pt.Path);
                        if (node != null)
                        {
                            break;
                        }
                    }
                    RefreshDataTag(node, dt);
                }

                if(!dg.DataTags.Where(dt => dt.IsInvalid == false).Any())
                {
                    var elements = new Selector(dtree, dg.DataTags, dg.DataGroupAttributes).Select();
                    var firstRow = elements.Where(r => r.DataItems.Count() == dg.DataTags.Count)
                        .Where(r => r.DataItems.Any(it => it.IsInvalid == false))
                        .FirstOrDefault();
                    
                    if(firstRow != null)
                    {
                        foreach(var dt in dg.DataTags)
                        {
                            // Finds the row item belonging to this tag by Id; the row was chosen
                            // because its item count equals the group's tag count.
                            var di = firstRow.DataItems.Where(item => item.DataTagId == dt.Id).FirstOrDefault();
                            
                            RefreshDataTag(di.Node, dt);
                        }
                    }
                }
            }
            // Html content is fetched in one batched browser call after the valid flags above are
            // set, since RefreshDataTag skips Html tags.
            RefreshOuterHtmlDataTags(dtree);

            // Row counts run in the background against the documentTree field, not the dtree
            // parameter.
            RefreshDataGroupsRowCount();
            RefreshDataTagListView();
        }

        /// <summary>
        /// Collects every valid Html tag across groups, builds one path per tag and asks the driver
        /// for their outer HTML in one call. Results are applied by position, and only when the
        /// returned list has exactly one string per tag; otherwise no tag's Data changes. The view
        /// is refreshed in the callback either way.
        /// </summary>
        private void RefreshOuterHtmlDataTags(TreeNode dtree)
        {
            var htmlTags = ActiveTemplate.DataGroups.SelectMany(dg => dg.DataTags).Where(dt => !dt.IsInvalid && dt.DataCaptureType == DataCaptureType.Html).ToList();
            if (htmlTags.Count > 0 && driver != null)
            {
                var paths = htmlTags.Select(dt =>
                {
                    TreeNode node = null;
                    foreach (PathContainer pt in dt.Paths)
                    {
                        node = dtree.GetTreeNode(pt.Path);
                        if (node != null)
                        {
                            break;
                        }
                    }
                    if (node == null)
                    {
                        // An empty path keeps this tag's slot, so list positions stay aligned with
                        // htmlTags.
                        return new List<PathElement>();
                    }
                    return node.GetPath();
                }).ToList();
                driver.GetOuterHtml(paths, s => {
                    var list = s as List<string>;
                    if (list != null && list.Count == htmlTags.Count)
                    {
                        for (var i = 0; i < htmlTags.Count; i++)
                        {
                            htmlTags[i].Data = list[i];
                        }
                    }
                    RefreshDataTagListView();
                });
            }        
        }

        /// <summary>
        /// A found node makes the tag valid, copies its link and hidden flag, records its full path
        /// in ActualPaths and reads its data by capture type. Link tags keep their Data since HRef
        /// already carries the link. A null node marks the tag invalid and drops its ActualPaths
        /// entry.
        /// </summary>
        private void RefreshDataTag(TreeNode node, DataTag dt)
        {
            if (node != null)
            {
                dt.IsInvalid = false;
                dt.HRef = node.NodeHRef;
                dt.IsHidden = node.IsHidden;

                ActualPaths[dt.Id] = node.GetPath();
                switch (dt.DataCaptureType)
                {
                    case DataCaptureType.Html:
                        //skip to execute driver.GetOuterHtml inside UIThread => will be executed by callback function above
                        break;
                    case DataCaptureType.Link:
                        break;
                    default:
                        dt.Data = node.GetNodeData(dt.DataCaptureType);
                        break;
                }   
            }
            else
            {
                dt.IsInvalid = true;
                if (ActualPaths.ContainsKey(dt.Id))
                {
                    ActualPaths.Remove(dt.Id);
                }
            }
        }

        /// <summary>
        /// Prefers the first list group, falls back to the first group of any kind, and yields null
        /// when the template has no groups.
        /// </summary>
        protected void SetActiveGroup()
        {
            ActiveDataGroup = ActiveTemplate.DataGroups.Where(g => g.IsList).FirstOrDefault() ??
                ActiveTemplate.DataGroups.FirstOrDefault();
        }

        /// <summary>
        /// Stops the headless browser, stops the listener only when a driver exists, saves the
        /// project (whose thumbnail request to the driver completes later), then writes
        /// ActionsListVisible to the app settings before disposing the base.
        /// </summary>
        public override void Dispose()
        {
            StopHeadlessDriver();

            if (listener != null && driver != null)
            {
                listener.StopListener();
                listener = null;
            }

            SaveProject();

            var appSettings = AppSettingsAccess.Read();
            if (appSettings != null && appSettings.TemplateEditorSettings != null)
            {
                appSettings.TemplateEditorSettings.ActionsListVisible = ActionsListVisible;
            }
            AppSettingsAccess.Save(appSettings);

            base.Dispose();
        }

        /// <summary>
        /// Re-syncs the listener with the current mode, then rebuilds the group and action
        /// collections from ActiveTemplate so changes made to the template's lists while the view
        /// was detached appear. Groups here keep the template's list order; DataTags and its view
        /// are not rebuilt.
        /// </summary>
        public override void OnAttached()
        {
            if (listener != null)
            {
                if (templateEditorMode != TemplateEditorMode.Off)
                {
                    listener.StartListener(MouseClickHandler);
                }
                else
                {
                    listener.StopListener();
                }
            }


            if (ActiveTemplate != null)
            {
                DataGroups = new ObservableCollection<DataGroup>(ActiveTemplate.DataGroups);
                TemplateActions = new ObservableCollection<TemplateAction>(ActiveTemplate.TemplateActions);
                TemplateActions.Sort((a, b) => a.ActionType.CompareTo(b.ActionType));

                RefreshDataGroupsRowCount();
                RefreshDataTagListView();
                RaisePropertyChanged(null);
            }

            base.OnAttached();
        }

        /// <summary>
        /// Stops the listener so page clicks are not turned into tags while this view is detached.
        /// </summary>
        public override void OnDetached()
        {
            if(listener != null)
            {
                listener.StopListener();
            }
            base.OnDetached();
        }

        #region Remove DataTag
        /// <summary>
        /// Each read returns a new command object; the command can always run.
        /// </summary>
        public ICommand RemoveTagCommand
        {
            get
            {
                return new DelegateCommand(CanExecuteRemoveDataTag, ExecuteRemoveDataTag);
            }
        }
        private void ExecuteRemoveDataTag(object parameter)
        {

            DataTag dataTagItem = parameter as DataTag;
            RemoveDataTag(dataTagItem);
        }

        /// <summary>
        /// Removes every action bound to the tag from both action lists, removes the tag from the
        /// view (which also removes it from DataTags) and from each group's list. Row counts and
        /// the view are refreshed even when a step throws.
        /// </summary>
        private void RemoveDataTag(DataTag dataTag)
        {
            if (dataTag != null)
            {
                try
                {

                    // The observable entries are matched against the template's list before
                    // RemoveAll empties it of them; after that, the repeated query below matches
                    // nothing.
                    ActiveTemplate.TemplateActions.Where(ta => ta.Element != null && ta.Element.Id == dataTag.Id)
                        .ToList()
                        .ForEach(ta => TemplateActions.Remove(ta));
                    ActiveTemplate.TemplateActions.RemoveAll(ta => ta.Element != null && ta.Element.Id == dataTag.Id);

                    ActiveTemplate.TemplateActions.Where(ta => ta.Element != null && ta.Element.Id == dataTag.Id)
                        .ToList()
                        .ForEach(ta => TemplateActions.Remove(ta));

                    // If the tag is not in the view, IndexOf gives -1 and RemoveAt throws; the
                    // catch logs it and the group lists are left unchanged.
                    DataTagListView.RemoveAt(DataTagListView.IndexOf(dataTag));
                    ActiveTemplate.DataGroups.ForEach(g => g.DataTags.Remove(dataTag));
                }
                catch (Exception ex)
                {
                    log.Error("Cannot remove a row from DataTagListView ", ex);
                }
                RefreshDataGroupsRowCount();
                RefreshDataTagListView();
            }
        }

        /// <summary>
        /// Always allows the command, including for a null parameter, which RemoveDataTag ignores.
        /// </summary>
        private bool CanExecuteRemoveDataTag(object parameter)
        {
            return true;
        }
        #endregion


        #region Move DataTag Up/Down 

        public ICommand MoveUpTagCommand
        {
            get
            {
                return new DelegateCommand(p => true, ExecuteMoveUpDataTag);
            }
        } 
        private void ExecuteMoveUpDataTag(object parameter)
        {
            // The direct cast throws on a parameter that is not a DataTag; null passes through and
            // MoveDataTag ignores it.
            MoveDataTag((DataTag)parameter, MoveDirection.Up);
        }

        public ICommand MoveDownTagCommand
        {
            get
            {
                return new DelegateCommand(p => true, ExecuteMoveDownDataTag);
            }
        }

        private void ExecuteMoveDownDataTag(object parameter)
        {
            MoveDataTag((DataTag)parameter, MoveDirection.Down);
        }

        private enum MoveDirection
        {
            Up, Down
        }

        /// <summary>
        /// Swaps Priority with the nearest tag in the same group in the chosen direction. Example:
        /// A=0, B=2, C=5; moving B down swaps with C, giving B=5 and C=2, so the order becomes A,
        /// C, B and the gaps are kept. The first tag moving up or the last moving down has no
        /// neighbour and nothing changes.
        /// </summary>
        private void MoveDataTag(DataTag dataTag, MoveDirection direction)
        {
            if (dataTag != null)
            {
                DataTag neighbour = null;
                if (direction == MoveDirection.Down)
                {
                    neighbour = dataTag.DataGroup.DataTags.Where(dt => dt.Priority > dataTag.Priority)
                                                        .OrderBy(dt => dt.Priority)
                                                        .FirstOrDefault();
                }
                else
                {
                    neighbour = dataTag.DataGroup.DataTags.Where(dt => dt.Priority < dataTag.Priority)
                                                        .OrderByDescending(dt => dt.Priority)
                                                        .FirstOrDefault();

                }

                if (neighbour != null) //swap value for priority property
                {
                    var tmp = dataTag.Priority;
                    dataTag.Priority = neighbour.Priority;
                    neighbour.Priority = tmp;
                    // The group's list is replaced by a newly sorted list; the view re-sorts on
                    // Priority when refreshed below.
                    dataTag.DataGroup.DataTags = dataTag.DataGroup.DataTags.OrderBy(it => it.Priority).ToList();
                    RefreshDataTagListView();
                }
            }
        }
        #endregion // Move DataTag Up/Down

        #region Move DataGroup Up/Down 

        public ICommand MoveUpDataGroupCommand
        {
            get
            {
                return new DelegateCommand(p => true, ExecuteMoveUpDataGroup);
            }
        }
        private void ExecuteMoveUpDataGroup(object parameter)
        {
            MoveDataGroup((DataGroup)parameter, MoveDirection.Up);
        }

        public ICommand MoveDownDataGroupCommand
        {
            get
            {
                return new DelegateCommand(p => true, ExecuteMoveDownDataGroup);
            }
        }

        private void ExecuteMoveDownDataGroup(object parameter)
        {
            MoveDataGroup((DataGroup)parameter, MoveDirection.Down);
        }

        /// <summary>
        /// Same swap as MoveDataTag, between groups of ActiveTemplate. The template list is then
        /// re-sorted and DataGroups rebuilt from it; a null group shows a retry message and logs
        /// instead.
        /// </summary>
        private void MoveDataGroup(DataGroup dataGroup, MoveDirection direction)
        {
            if (dataGroup != null)
            {
                DataGroup neighbour = null;
                if (direction == MoveDirection.Down)
                {
                    neighbour = (ActiveTemplate.DataGroups.Where(dg => dg.Priority > dataGroup.Priority)).OrderBy(dg => dg.Priority).FirstOrDefault();
                }
                else
                {
                    neighbour = (ActiveTemplate.DataGroups.Where(dg => dg.Priority < dataGroup.Priority)).OrderByDescending(dg => dg.Priority).FirstOrDefault();
                }

                if (neighbour != null) //swap value for priority property
                {
                    var tmp = dataGroup.Priority;
                    dataGroup.Priority = neighbour.Priority;
                    neighbour.Priority = tmp;
                    ActiveTemplate.DataGroups = ActiveTemplate.DataGroups.OrderBy(dg => dg.Priority).ToList();
                    DataGroups = new ObservableCollection<DataGroup>(ActiveTemplate.DataGroups);
                    // DataGroups has a plain auto-property setter, so the change is announced
                    // explicitly.
                    RaisePropertyChanged(() => DataGroups);
                    RefreshDataTagListView();
                }
            }
            else
            {
                ShowMessageBox.Invoke("Cannot Move the row. Please retry later on.", MessageBoxButton.OK, MessageBoxResult.OK);
                log.Error("Cannot Move a row in DataGroupListView");
            }

        }
        #endregion // Move DataGroup Up/Down

        #region Remove Template Action
        public ICommand RemoveTemplateActionCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteRemoveTemplateAction);
            }
        }

        private void ExecuteRemoveTemplateAction(object parameter)
        {

            TemplateAction actionListItem = parameter as TemplateAction;
            RemoveTemplateAction(actionListItem, true);
        }

        /// <summary>
        /// With removeDataTag true the bound tag goes too, and RemoveDataTag also strips every
        /// other action bound to it; ExecuteToggleDataTagAction passes false to keep the tag.
        /// </summary>
        private void RemoveTemplateAction(TemplateAction ta, bool removeDataTag)
        {
            if (ta != null)
            {
                if (ta.Element != null && removeDataTag)
                {
                    RemoveDataTag(ta.Element);
                }
                TemplateActions.Remove(ta);
                ActiveTemplate.TemplateActions.Remove(ta);
                RefreshDataTagListView();
            }
        }
        #endregion Remove Template Action


        /// <summary>
        /// A pending edit is committed first because a ListCollectionView does not allow re-sorting
        /// or Refresh during an edit transaction. Sort is group priority, then tag priority. Any
        /// exception, including a null view before SetActiveTemplate, is caught and discarded.
        /// </summary>
        private void RefreshDataTagListView()
        {
            try
            {
                if (DataTagListView.IsEditingItem)
                {
                    DataTagListView.CommitEdit();
                }
                DataTagListView.SortDescriptions.Clear();
                DataTagListView.SortDescriptions.Add(new SortDescription("DataGroup.Priority", ListSortDirection.Ascending));
                DataTagListView.SortDescriptions.Add(new SortDescription("Priority", ListSortDirection.Ascending));
                DataTagListView.Refresh();
            }
            catch
            {
            }
        }

            #region Refresh Data Groups Row Count 

        /// <summary>
        /// Counts valid rows per group on a BackgroundWorker using whatever documentTree holds when
        /// the worker runs; the completion handler, which runs on the context that started the
        /// worker, refreshes the view. Each call starts its own worker, so overlapping calls can
        /// finish in any order.
        /// </summary>
        private void RefreshDataGroupsRowCount()
        {

            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                try
                {
                    if (documentTree != null)
                    {
                        // The group list is copied before iterating because the UI thread may
                        // change it while this worker runs.
                        foreach (var dg in ActiveTemplate.DataGroups.Where(g => g.DataTags.Any()).ToList())
                        {
                            dg.RowCount = new Selector(documentTree, dg.DataTags, dg.DataGroupAttributes).Select().Where(r => r.IsValidRow(dg.DataGroupAttributes)).Count();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("RefreshDataGroupsRowCount failed", ex);
                }
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                try
                {
                    DataTagListView.Refresh();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            };
            worker.RunWorkerAsync();
        }
        #endregion // Refresh Data Groups Row Count 

            #region Remove Data Group
        public ICommand RemoveDataGroupCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteRemoveDataGroup);
            }
        }

        /// <summary>
        /// The tag list is copied first because RemoveDataTag removes from the same group list;
        /// then the group is removed from both lists. A new active group is picked when the removed
        /// one was active or none was set.
        /// </summary>
        private void ExecuteRemoveDataGroup(object parameter)
        {
            DataGroup dataGroupItem = parameter as DataGroup;
            if (dataGroupItem != null)
            {
                dataGroupItem.DataTags.ToList()
                    .ForEach(dt => RemoveDataTag(dt));
                DataGroups.Remove(dataGroupItem);
                ActiveTemplate.DataGroups.Remove(dataGroupItem);
                RaisePropertyChanged(() => GroupSelectorVisible);

                RefreshDataTagListView();

                if(ActiveDataGroup == dataGroupItem || ActiveDataGroup == null)
                {
                    SetActiveGroup();
                    RaisePropertyChanged(() => ActiveDataGroup);
                }
            }
        }
        #endregion // Remove Data Group

            #region SetPromptCommand
        
        public ICommand SetPromptCommand
        {
            get
            {
                return new DelegateCommand(obj => true, ExecuteSetPrompt);
            }
        }

        /// <summary>
        /// In Prompt mode the next click is handled by SetPrompt for the tag currently selected in
        /// the view.
        /// </summary>
        private void ExecuteSetPrompt(object parameter)
        {
            TemplateEditorMode = TemplateEditorMode.Prompt;
        }
        #endregion // SetPromptCommand

            #region RemovePromptCommand
        public ICommand RemovePromptCommand
        {
            get
            {
                return new DelegateCommand(obj => true, ExecuteRemovePrompt);
            }
        }

        private void ExecuteRemovePrompt(object parameter)
        {
            DataTag dt = parameter as DataTag;
            if (dt != null)
            {
                RemovePrompt(dt);
            }
        }

        /// <summary>
        /// Each stored path that still resolves is replaced by the path GetPath builds from that
        /// node alone, with all three flags false, instead of the combined path SetPrompt stores.
        /// Paths that no longer resolve are left as they are.
        /// </summary>
        private void RemovePrompt(DataTag dt)
        {
            if (dt != null)
            {
                foreach (var pt in dt.Paths)
                {
                    var node = documentTree.GetTreeNode(pt.Path);
                    if (node != null)
                    {
                        pt.Path = node.GetPath(false, false, false);
                        RefreshDataTagListView();
                    }
                }
            }
        }
        #endregion // RemovePromptCommand

        /// <summary>
        /// Hides the listener's selection highlight; does nothing before Start or after Dispose.
        /// </summary>
        public void HideSelectedElement()
        {
            if (listener != null)
            {
                listener.HideSelection();
            }
        }

        /// <summary>
        /// Listener callback; marshals to the UI thread through UIAction because the collections it
        /// changes are bound to the view.
        /// </summary>
        private void MouseClickHandler(string xpath)
        {
            UIAction.Invoke(() =>
            {
                AddSelectedElement(xpath);
            });
        }
        /// <summary>
        /// Ignores the click when there is no template, no path, no tree or the mode is Off. Makes
        /// sure an active group exists (creating a list group if the template has none), then acts
        /// only on the DataTags tab. A path missing from the tree triggers one tree reload and one
        /// retry; a second miss is dropped.
        /// </summary>
        public void AddSelectedElement(string xpath)
        {
            log.Debug("Add element: " + xpath);
            if (ActiveTemplate == null)
            {
                return;
            }
            if(string.IsNullOrEmpty(xpath))
            {
                return;
            }
            if(documentTree == null)
            {
                return;
            }
            if(TemplateEditorMode == TemplateEditorMode.Off)
            {
                return;
            }

            // This runs before the tab check, so a click on another tab can still create and
            // select a group.
            if (ActiveDataGroup == null)
            {
                if(!ActiveTemplate.DataGroups.Any())
                {
                    AddDataGroup(true);
                }
                SetActiveGroup();
            }


            if(ActiveTab != TemplateEditorTab.DataTags)
            {
                return;
            }

            try
            {
                // Parse errors and lookup failures land in the catch below and are only logged.
                var path = PathElement.ParseXcPath(xpath);
                TreeNode node = documentTree.GetTreeNode(path);
                if (node != null)
                {
                    AddSelectedNode(node);
                }
                else
                {
                    log.Error("AddSelectedElement failed. Element is not in the document tree (" + xpath + ")");
                    IsWorking = true;
                    driver.GetDocumentTree(s => {
                        documentTree = s as TreeNode;
                        IsWorking = false;
                        RefreshDataTags(documentTree);
                        var node2 = documentTree?.GetTreeNode(path);
                        if (node2 != null)
                        {
                            AddSelectedNode(node2);
                        }
                    });
                    
                }
            }
            catch (Exception ex) {
                log.Error("AddSelectedElement failed ("+ xpath +")", ex);
            }
        }

        /// <summary>
        /// Dispatches on the mode, then recounts group rows and re-sorts the view for every mode,
        /// including Off.
        /// </summary>
        private void AddSelectedNode(TreeNode node)
        {
            switch (TemplateEditorMode)
            {
                case TemplateEditorMode.Auto:
                    AddAuto(node);
                    break;
                case TemplateEditorMode.Iterator:
                    AddIterator(node);
                    break;
                case TemplateEditorMode.Prompt:
                    SetPrompt(node);
                    break;
                case TemplateEditorMode.Off:
                    break;
                default:
                    break;
            }
            RefreshDataGroupsRowCount();
            RefreshDataTagListView();
        }

        /// <summary>
        /// Combines each resolving stored path of the selected tag with the prompt node's path, and
        /// names the tag after the prompt's text. Example: prompt text " Price: " is trimmed and
        /// loses its colon to become "Price", then passed to the project for a unique name. With no
        /// selected tag nothing changes, but the mode still returns to Auto.
        /// </summary>
        public void SetPrompt(TreeNode promptNode)
        {
            var dt = DataTagListView.CurrentItem as DataTag;
            if (dt != null)
            {
                foreach (var pt in dt.Paths)
                {
                    var node = documentTree.GetTreeNode(pt.Path);
                    if (node != null)
                    {
                        pt.Path = TreeNode.GetCombinedPath(documentTree, promptNode.GetPath(false, false, true), node.GetPath());
                    }
                }
                var promptText = promptNode.InnerText;
                if(!string.IsNullOrEmpty(promptText))
                {
                    dt.FieldName = projectContext.Project.GetUniqueDataTagName(promptText.Trim().Replace(":", ""));
                }
                
            }
            TemplateEditorMode = TemplateEditorMode.Auto;
        }

        /// <summary>
        /// A clickable node becomes a link, with a Link action, only while no action is yet bound
        /// to a tag in the active group; later clickable nodes in that group become plain content
        /// tags.
        /// </summary>
        private void AddAuto(TreeNode node)
        {
            if (node.IsActionNode() && !TemplateActions.Any(ta => ta.Element != null && ta.Element.DataGroup == ActiveDataGroup))
            {
                AddLink(node);
            }
            else
            {
                AddContent(node);
            }
        }

        /// <summary>
        /// New tags go last in the active group: priority is the highest existing one plus 1, or 0
        /// for an empty group. Example: priorities 0, 1, 4 give 5. Adding to DataTags also updates
        /// the view.
        /// </summary>
        private DataTag AddContent(TreeNode node)
        {
            var dt = new DataTag(node.GetPath())
            {
                DataGroup = ActiveDataGroup,
                DataCaptureType = NodeContent.GetDefaultDataCaptureType(node.TagName, node.InputType),
                Data = node.GetNodeData(),
                FieldName = projectContext.Project.GetUniqueDataTagName(),
                HRef = node.NodeHRef,
                IsInvalid = false,
                Priority = ActiveDataGroup.DataTags.Any() ? ActiveDataGroup.DataTags.Select(t => t.Priority).Max() + 1 : 0
            };
            ActiveDataGroup.DataTags.Add(dt);
            DataTags.Add(dt);

            return dt;
        }

        /// <summary>
        /// Creates a content tag and binds a Link action to it.
        /// </summary>
        public void AddLink(TreeNode node)
        {
            var dt = AddContent(node);
            AddDataTagAction(dt);
        }

        /// <summary>
        /// Builds a Link action whose child template starts with one default group; a tag capturing
        /// a link uses ExecuteLink, anything else a Click. The action is added to both lists.
        /// </summary>
        private void AddDataTagAction(DataTag dataTag)
        {
            var ta = new TemplateAction()
            {
                ActionType = ActionType.Link,
                ChildTemplate = new Template(),
                BrowserCommand = dataTag.DataCaptureType == DataCaptureType.Link ? BrowserCommand.ExecuteLink : BrowserCommand.Click,
                Element = dataTag,
                Template = ActiveTemplate
            };
            ta.ChildTemplate.AddDefaultGroup();
            TemplateActions.Add(ta);
            TemplateActions.Sort((a, b) => a.ActionType.CompareTo(b.ActionType));
            ActiveTemplate.TemplateActions.Add(ta);
        }

        /// <summary>
        /// Page info is fetched first because OpenPageUrl records the current URL. NavigateBack and
        /// ScrollToPageBottom expect no response, ScrollToPageBottom repeating up to 25 times;
        /// OpenPageUrl waits for a page load into a new child template. Any other command adds
        /// nothing.
        /// </summary>
        private void AddActionWithoutDataTag(BrowserCommand browserCommand)
        {
            driver.GetPageInfo((s) => {

                var pi = (PageInfo)s;
                TemplateAction ta = null;
                switch (browserCommand)
                {
                    case BrowserCommand.NavigateBack:
                        ta = new TemplateAction()
                        {
                                ActionType = ActionType.OpenUrl,
                                ChildTemplate = null,
                                BrowserCommand = browserCommand,
                                Element = null,
                                Template = ActiveTemplate,
                                ResponseType = ResponseType.NoResponse                        
                        };
                        break;
                    case BrowserCommand.ContinuousScroll:
                        ta = ContinuousScrollAction.CreateTemplateAction(ActiveTemplate);                      
                        break;
                    case BrowserCommand.ScrollToPageBottom:
                        ta = new TemplateAction()
                        {
                                ActionType = ActionType.OpenUrl,
                                ChildTemplate = null,
                                BrowserCommand = browserCommand,
                                Element = null,
                                Template = ActiveTemplate,
                                ResponseType = ResponseType.NoResponse,
                                MaxActions = 25
                        };
                        break;
                    case BrowserCommand.OpenPageUrl:
                        ta = new TemplateAction()
                        {
                            ActionType = ActionType.Link,
                            ResponseType = ResponseType.PageLoad,
                            ChildTemplate = new Template(),
                            BrowserCommand = browserCommand,
                            Element = null,
                            Template = ActiveTemplate
                        };
                        ta.Urls.Add(pi.Url);
                        ta.ChildTemplate.AddDefaultGroup();
                        break;
                    default:
                        break;
                }

                if (ta != null)
                {
                    ActiveTemplate.TemplateActions.Add(ta);
                    TemplateActions.Add(ta);
                    TemplateActions.Sort((a, b) => a.ActionType.CompareTo(b.ActionType));
                    RefreshDataTagListView();
                }
             });
            }

        /// <summary>
        /// Removes existing iterator actions with their tags, so the template holds at most one.
        /// The new tag goes into the first non-list group, created when none exists. The action's
        /// ChildTemplate is the active template itself, so performing it stays in the same
        /// template. The mode then returns to Auto.
        /// </summary>
        private void AddIterator(TreeNode node)
        {
            // Copied to a list because RemoveTemplateAction removes from the same template list.
            ActiveTemplate.TemplateActions.Where(a => a.ActionType == ActionType.Iterator).ToList()
              .ForEach(a => RemoveTemplateAction(a, true));

            var dg = ActiveTemplate.DataGroups.Where(g => !g.IsList).FirstOrDefault() ?? AddDataGroup(false);
            var dt = new DataTag(node.GetPath(false, false, true))
            {
                DataGroup = dg,
                DataCaptureType = NodeContent.GetDefaultDataCaptureType(node.TagName, node.InputType),
                Data = node.GetNodeData(),
                FieldName = projectContext.Project.GetUniqueDataTagName(),
                HRef = node.NodeHRef,
                IsInvalid = false
            };
            dg.DataTags.Add(dt);
            DataTags.Add(dt);

            var ta = new TemplateAction()
            {
                ActionType = ActionType.Iterator,
                BrowserCommand = BrowserCommand.Click,
                Element = dt,
                Template = ActiveTemplate,
                ChildTemplate = ActiveTemplate,
                OpenNewTab = false
            };
            TemplateActions.Add(ta);
            TemplateActions.Sort((a, b) => a.ActionType.CompareTo(b.ActionType));
            ActiveTemplate.TemplateActions.Add(ta);

            TemplateEditorMode = TemplateEditorMode.Auto;

        }

        #region Add Data group
        public ICommand AddDataGroupCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteAddDataGroup);
            }
        }

        private void ExecuteAddDataGroup(object parameter)
        {
            AddDataGroup(isList: true);
            
        }

        /// <summary>
        /// New groups get the highest existing priority plus 1, or 0 in an empty template, and a
        /// name from the template; they are added to both lists and returned.
        /// </summary>
        public DataGroup AddDataGroup(bool isList)
        {
            var priority = (ActiveTemplate.DataGroups.Any()) ? ActiveTemplate.DataGroups.Select(dg => dg.Priority).Max() + 1 : 0;
            var dataGroup = new DataGroup()
            {
                GroupName = ActiveTemplate.GetGroupName(),
                Id = Guid.NewGuid(),
                IsList = isList,
                Priority = priority,
                Template = ActiveTemplate
            };
            ActiveTemplate.DataGroups.Add(dataGroup);
            DataGroups.Add(dataGroup);
            RaisePropertyChanged(() => GroupSelectorVisible);
            RefreshDataTagListView();
            
            return dataGroup;
        }
        #endregion

        #region Add Template Action
        public ICommand AddTemplateActionCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteAddTemplateAction);
            }
        }

        private void ExecuteAddTemplateAction(object parameter)
        {
            BrowserCommand browserCommand = BrowserCommand.NavigateBack;
            // The parameter's text is parsed as a BrowserCommand name; the command chooses which
            // action AddActionWithoutDataTag builds.
            Enum.TryParse(parameter?.ToString(), out browserCommand);
            AddActionWithoutDataTag(browserCommand);           
        } 
        #endregion // Add Template Action


        public ICommand PerformDataTagActionCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecutePerformDataTagAction);
            }
        }

        /// <summary>
        /// Tags that did not resolve on this page get a message instead of an action; otherwise the
        /// first action bound to the tag in its own group's template is performed, together with
        /// any pending input strings.
        /// </summary>
        private void ExecutePerformDataTagAction(object obj)
        {
            var dt = obj as DataTag;
            if (dt != null)
            {
               

                if(dt.IsInvalid)
                {
                    ShowMessageBox.Invoke("The action element does not exist on the page", MessageBoxButton.OK, MessageBoxResult.OK);
                    return;
                }

                var ta = dt.DataGroup.Template.TemplateActions
                    .Where(a => a.Element != null && a.Element.Id == dt.Id)
                    .FirstOrDefault();
                

                if (ta != null)
                {
                    SendUserInputPerformTemplateAction(ta);
                }
            }
        }

        public ICommand ToggleDataTagActionCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteToggleDataTagAction);
            }
        }

        /// <summary>
        /// Flips whether the tag has an action: an existing one is removed with the tag kept,
        /// otherwise a new Link action is bound to it.
        /// </summary>
        private void ExecuteToggleDataTagAction(object obj)
        {
            var dt = obj as DataTag;
            if (dt != null)
            {
                var ta = TemplateActions
                    .Where(a => a.Element != null && a.Element.Id == dt.Id)
                    .FirstOrDefault();

                if (ta != null)
                {
                    RemoveTemplateAction(ta, false);
                }
                else
                {
                    AddDataTagAction(dt);
                }
                RefreshDataTagListView();
            }
        }

        #region Perform Template Action
        public ICommand PerformTemplateActionCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecutePerformTemplateAction);
            }
        }

        private void ExecutePerformTemplateAction(object obj)
        {
            TemplateAction ta = obj as TemplateAction;
            if (ta != null)
            {
                SendUserInputPerformTemplateAction(ta);
            }
        }

        /// <summary>
        /// Does nothing before Start or after Dispose. The listener is stopped first, and in its
        /// callback every tag with input strings, ordered by group then tag priority, contributes
        /// its first resolving path paired with its first input string. Those inputs are typed
        /// before the action runs, and the action runs directly when there are none.
        /// </summary>
        public void SendUserInputPerformTemplateAction(TemplateAction templateAction)
        {
            if (listener != null)
            {
                IsWorking = true;
                listener.StopListener((object lst) => {

                    var paths = new List<KeyValuePair < List < PathElement >, string >>();
                    foreach(var dt in ActiveTemplate.DataGroups.SelectMany(dg => dg.DataTags)
                            .Where(dt => dt.InputStrings.Any())
                            .OrderBy(dt => dt.DataGroup.Priority)
                            .ThenBy(dt => dt.Priority))
                    {
                        foreach (var pt in dt.Paths)
                        {
                            var node = DocumentTree?.GetTreeNode(pt.Path);
                            if (node != null)
                            {
                                paths.Add(new KeyValuePair<List<PathElement>, string>(pt.Path, dt.InputStrings.FirstOrDefault()));
                                break;
                            }
                        }
                    }
                    
                    if(paths.Any())
                    {
                        driver.SendUserInput(paths, s => {
                            PerformTemplateAction(templateAction);
                        });
                    }
                    else
                    {
                        PerformTemplateAction(templateAction);
                    }

                });
            }
        }

        /// <summary>
        /// Captures the browser state, performs the action, and on a Changed result records
        /// navigation per action type. The tree is then reloaded, the listener restarted and page
        /// info updated unless the result was Same. The busy flag is cleared when the new tree
        /// arrives.
        /// </summary>
        public void PerformTemplateAction(TemplateAction templateAction)
        {
            // SendUserInputPerformTemplateAction stopped the listener, so each early return
            // restarts it.
            if (documentTree == null)
            {
                IsWorking = false;
                listener?.StartListener(MouseClickHandler);
                ShowMessageBox.Invoke("The page is not ready for the action. \nRetry the action.", MessageBoxButton.OK, MessageBoxResult.OK);
                return;
            }

            var action = CreateCrawlerAction(templateAction);
            if (action == null)
            {
                IsWorking = false;
                listener?.StartListener(MouseClickHandler);
                return;
            }

            TemplateEditorState templateEditorState = new TemplateEditorState()
            {
                TemplateAction = templateAction
            };

            BrowserState.Capture(driver, s =>
            {
                templateEditorState.BrowserState = s;
                action.Perform(driver, ar =>
                 {
                     // NoCompare is treated as a change, and the action is fixed to expect no
                     // response from now on.
                     if (ar == ActionResult.NoCompare)
                     {
                         templateAction.ResponseTypeConfirmed = true;
                         templateAction.ResponseType = ResponseType.NoResponse;
                         ar = ActionResult.Changed;
                     }

                     if (ar == ActionResult.Changed)
                     {
                         switch (templateAction.ActionType)
                         {
                             case ActionType.OpenUrl:
                                 break;
                             case ActionType.Link:
                                 // Link navigation pushes the pre-action state and switches to the
                                 // action's child template.
                                 NavigationHistory.Add(templateEditorState);
                                 SetActiveTemplate(templateAction.ChildTemplate);
                                 break;
                             case ActionType.Iterator:
                                 // An iterator stays in the same template, but its state is still
                                 // pushed so Restore can return to the previous page.
                                 NavigationHistory.Add(templateEditorState);
                                 break;
                             case ActionType.BrowserBack:
                                 var navigationItem = NavigationHistory.LastOrDefault();
                                 if (navigationItem != null)
                                 {
                                     // The page title is popped by UpdatePageInfo below.
                                     NavigationHistory.Remove(navigationItem);
                                     SetActiveTemplate(navigationItem.TemplateAction.Template);
                                 }
                                 break;
                             default:
                                 break;
                         }
                     }
                    // Reloaded for every result, including Same, so the listener is always
                    // restarted.
                    driver.GetDocumentTree(t => {
                        documentTree = t as TreeNode;
                        IsWorking = false;
                        RefreshDataTags(documentTree);
                        if (listener != null)
                        {
                            listener.StartListener(MouseClickHandler);
                        }

                        if(ar != ActionResult.Same)
                        {
                            UpdatePageInfo(templateAction.ActionType);
                        }
                        if (WorkComplete != null)
                        {
                            WorkComplete();
                        }
                    });
                     // Shown right after the tree request is sent, before its callback runs.
                     if (ar == ActionResult.Same)
                     {
                        ShowMessageBox.Invoke("The action has not changed anything on the page. \nRetry the action or choose another element.", MessageBoxButton.OK, MessageBoxResult.OK);
                     }
                 });
            });
        }

        /// <summary>
        /// Element actions use the tag's ActualPaths entry when present, otherwise its stored paths
        /// in order; a node that cannot be found shows a message and yields null. Actions without
        /// an element are chosen by command; OpenPageUrl needs a child template and at least one
        /// URL and uses the first. Any other command yields null.
        /// </summary>
        private CrawlerAction CreateCrawlerAction(TemplateAction templateAction)
        {
            CrawlerAction action = null;
            if (templateAction.Element != null)
            {
                TreeNode node = null;
                if (ActualPaths != null && ActualPaths.ContainsKey(templateAction.Element.Id))
                {
                    node = documentTree.GetTreeNode(ActualPaths[templateAction.Element.Id]);
                }
                else
                {
                    foreach (PathContainer pt in templateAction.Element.Paths)
                    {
                        node = documentTree.GetTreeNode(pt.Path);
                        if (node != null)
                        {
                            break;
                        }
                    }
                }
                
                    
                if (node != null)
                {
                    action = new ElementAction(templateAction, node);
                }
                else
                {
                    ShowMessageBox.Invoke("Action Element cannot be found on the page", MessageBoxButton.OK, MessageBoxResult.OK);
                }
            }
            else
            {
                switch (templateAction.BrowserCommand)
                {
                    case BrowserCommand.ContinuousScroll:
                        action = new ContinuousScrollAction(templateAction, ActiveTemplate.AsyncScriptDelay);
                        break;
                    case BrowserCommand.NavigateBack:
                    case BrowserCommand.ScrollToPageBottom:
                        action = new PageAction(templateAction);
                        break;
                    case BrowserCommand.OpenPageUrl:
                        if (templateAction.ChildTemplate != null &&
                           templateAction.Urls.Count > 0)
                        {
                            action = new NavigationAction(templateAction, templateAction.Urls.FirstOrDefault());
                        }
                        break;
                    default:
                        break;
                }
            }
            return action;
        }
        #endregion // Perform Template Action

        #region Restore
        public ICommand RestoreCommand
        {
            get
            {
                // The command can run only while NavigationHistory holds an entry.
                return new DelegateCommand((obj) => NavigationHistory.Count > 0, ExecuteRestoreCommand);
            }
        }

        private void ExecuteRestoreCommand(object obj)
        {
            RestoreFromTemplateAction();
        }

        /// <summary>
        /// Ignored when the history is empty or work is in progress. A BrowserBack action bound to
        /// a valid element is performed if the template has one, and PerformTemplateAction then
        /// pops the history itself. Otherwise the saved browser state is restored, the newest
        /// history entry and page title are dropped, and the template that launched the action
        /// becomes active again.
        /// </summary>
        public void RestoreFromTemplateAction()
        {
            if(NavigationHistory.Count == 0)
            {
                return;
            }

            if (IsWorking)
            {
                return;
            }

          
            var navigationItem = NavigationHistory.LastOrDefault();
            var backTemplateAction = ActiveTemplate.TemplateActions
                .Where(t => t.ActionType == ActionType.BrowserBack && t.Element != null && t.Element.IsInvalid == false)
                .FirstOrDefault();
            if (backTemplateAction != null)
            {
                SendUserInputPerformTemplateAction(backTemplateAction);
            }
            else
            {
                if (listener != null)
                {
                    listener.StopListener();
                }
                IsWorking = true;
                navigationItem.BrowserState.Restore(driver, navigationItem.TemplateAction.ResponseType, navigationItem.TemplateAction.Template.Delay, () =>
                {
                    NavigationHistory.Remove(navigationItem);
                    if (PageTitles.Any())
                    {
                        PageTitles.Remove(PageTitles.First());
                    }
                    SetActiveTemplate(navigationItem.TemplateAction.Template);
                    driver.GetDocumentTree(s => {
                        documentTree = s as TreeNode;
                        IsWorking = false;
                        RefreshDataTags(documentTree);
                        if (listener != null)
                        {
                            listener.StartListener(MouseClickHandler);
                        }
                        if (WorkComplete != null)
                        {
                            WorkComplete();
                        }
                    });
                });
            }
        }
        #endregion // Restore

        
        public ICommand GetDataCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteGetDataCommand);
            }
        }

        /// <summary>
        /// Opens the data view over the visible browser.
        /// </summary>
        private void ExecuteGetDataCommand(object obj)
        {
            UIAction.Invoke(() => {
                OpenView.Invoke(new CrawlerDesignModeView(projectContext, driver), false);
            });        
        }

        public ICommand SilentGetDataCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteSilentGetDataCommand);
            }
        }

        /// <summary>
        /// Starts a headless browser at the project's start URL, or at a bare data URL without a
        /// project, and opens the data view on it once navigation succeeds.
        /// </summary>
        private void ExecuteSilentGetDataCommand(object obj)
        {
            IsWorking = true;
            UIAction.Invoke(() => {          
                var url = projectContext != null ? projectContext.Project.StartUrl : "data:";             
                StartHeadlessDriver(url, ()=>
                {              
                    IsWorking = false;
                    OpenView.Invoke(new CrawlerDesignModeView(projectContext, headlessDriver), false);
                });
            });
        }

        /// <summary>
        /// Any earlier headless browser is disposed first. The new driver is given the current
        /// SynchronizationContext and started as Chrome; navigation begins only in the start
        /// callback.
        /// </summary>
        private void StartHeadlessDriver(string url, Action callback)
        {
            ShowToast.Invoke("Starting a headless browser. Please wait...", ToastDuration.Long);
            if (headlessDriver != null)
            {
                headlessDriver.Dispose();
            }
            headlessDriver = new AsyncWebDriver(SynchronizationContext.Current);
            headlessDriver.Start(WebBrowserType.Chrome, true, false, null, s =>
            {
                NavigateToProjectStartUrl(url, callback);
            });
        }

        /// <summary>
        /// On failure the callback is not invoked, so no view opens; the headless browser is
        /// stopped and dropped instead.
        /// </summary>
        private void NavigateToProjectStartUrl(string url, Action callback)
        {
            headlessDriver.Navigate(url, t =>
            {
                callback?.Invoke();
            },
            t =>
            {
                log.Error("Headless browser navigation failed");
                IsWorking = false;
                if (headlessDriver != null)
                {
                    headlessDriver.Stop(false);
                    headlessDriver = null;
                }
            });
        }

        /// <summary>
        /// Called from Dispose; safe to call when no headless browser was started.
        /// </summary>
        private void StopHeadlessDriver()
        {
            if (headlessDriver != null)
            {
                headlessDriver.Dispose();
                headlessDriver = null;
            }
        }

        public ICommand StartDataTagEditorCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteStartDataTagEditorCommand);
            }
        }

        /// <summary>
        /// Opens the tag editor on the visible browser; a non-tag parameter is ignored.
        /// </summary>
        private void ExecuteStartDataTagEditorCommand(object obj)
        {
            var dt = obj as DataTag;
            if(dt == null)
            {
                return;
            }
            UIAction.Invoke(() => {
                OpenView.Invoke(new DataTagEditorView(dt, driver), false);
            });          
        }

        public ICommand StartProjectEditorCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteStartProjectEditorCommand);
            }
        }

        private void ExecuteStartProjectEditorCommand(object obj)
        {
            UIAction.Invoke(() => {
                OpenView.Invoke(new ProjectEditorView(projectContext, driver), false);
            });
        }

        public ICommand StartDataGroupEditorCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteStartDataGroupEditorCommand);
            }
        }

        /// <summary>
        /// Opens the group editor on the visible browser; a non-group parameter is ignored.
        /// </summary>
        private void ExecuteStartDataGroupEditorCommand(object obj)
        {
            var dg = obj as DataGroup;
            if (dg == null)
            {
                return;
            }
            UIAction.Invoke(() => {
                OpenView.Invoke(new DataGroupEditorView(dg, driver), false);
            });
        }

        public ICommand RepeatableCheckedCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteRepeatableCheckedCommand);
            }
        }

        /// <summary>
        /// Recounts the rows of every group when a repeatable flag is toggled.
        /// </summary>
        private void ExecuteRepeatableCheckedCommand(object parameter)
        {
            RefreshDataGroupsRowCount();
        }

        public ICommand StartTemplateActionEditorCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteStartTemplateActionEditorCommand);
            }
        }

        /// <summary>
        /// Opens the action editor with the project and the visible browser; a non-action parameter
        /// is ignored.
        /// </summary>
        private void ExecuteStartTemplateActionEditorCommand(object obj)
        {
            var ta = obj as TemplateAction;
            if (ta == null)
            {
                return;
            }
            UIAction.Invoke(() => {
                OpenView.Invoke(new TemplateActionEditorView(ta, projectContext.Project, driver), false);
            });
        }

        /// <summary>
        /// Saves the project synchronously, then requests a thumbnail only while the driver is
        /// still running. The thumbnail is written later in the callback, and its errors are shown
        /// and logged there. Returns false only when the project save itself throws.
        /// </summary>
        private bool SaveProject()
        {
            try
            {
                ProjectAccess.Save(projectContext.Project, projectContext.ProjectFile);
                if (driver != null && !driver.IsTerminated())
                {
                    driver.GetPageImage((img) => {
                        try
                        {
                            ProjectAccess.SaveThumbnailImage((byte[])img, projectContext.ProjectFile);
                        }
                        catch (Exception ex)
                        {
                            ShowMessageBox.Invoke(ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
                            log.Error("Save image error", ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                log.Error("Save project error", ex);
                return false;
            }
            return true;
        }
        public ICommand ClearTemplateCommand
        {
            get
            {
                return new DelegateCommand((obj) => true, ExecuteClearTemplateCommand);
            }
        }

        private void ExecuteClearTemplateCommand(object obj)
        {
            ClearTemplate();
        }

        /// <summary>
        /// Clears all actions and groups, adds one empty list group, then rebuilds every collection
        /// through SetActiveTemplate so they match the emptied template.
        /// </summary>
        private void ClearTemplate()
        {
            if (ActiveTemplate != null)
            {
                ActiveTemplate.TemplateActions.Clear();
                ActiveTemplate.DataGroups.Clear();
                AddDataGroup(true);
                SetActiveTemplate(ActiveTemplate);
            }
        }

        /// <summary>
        /// ListCollectionView whose only addition is a public way to call the protected
        /// RefreshOverride.
        /// </summary>
        public class ExtendedListCollectionView: ListCollectionView
        {
            public ExtendedListCollectionView(System.Collections.IList list) : base(list)
            {

            }

            public void CallRefreshOverride()
            {
                base.RefreshOverride();
            }

        }

    }
}
