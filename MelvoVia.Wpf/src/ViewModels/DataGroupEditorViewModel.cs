/*
 * Edits one data group's settings. Start copies the group's fields into bindable properties, and
 * the save command copies them back and closes the view; cancel closes without writing anything.
 * When the view attaches, the driver is asked for the page's document tree, and IsWorking stays
 * true until it arrives; saving uses that tree to check the area path. Moving the selection mode
 * away from Off starts a mouse listener on the driver, and each clicked element's path becomes
 * XcPath. Moving it back to Off, detaching or disposing stops that listener.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.Helpers;
using MelvoVia.WebAccess;
using log4net;

namespace MelvoVia.Wpf.ViewModels
{
    public class DataGroupEditorViewModel : BaseViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only the constructor that takes a driver creates this listener; with the parameterless
        /// constructor it stays null and the selection mode only stores its value. Dispose sets it
        /// back to null.
        /// </summary>
        public MouseListener listener;

        private DataGroupEditorSelectionMode dataGroupEditorSelectionMode;
        public DataGroupEditorSelectionMode DataGroupEditorSelectionMode
        {
            get => dataGroupEditorSelectionMode;

            set
            {
                // Only changes to or from Off act on the listener. A change to Off stops it, a
                // change from Off starts it, and a switch between two non-Off modes leaves the
                // running listener as it is.
                if (dataGroupEditorSelectionMode != value)
                {
                    var oldMode = dataGroupEditorSelectionMode;
                    dataGroupEditorSelectionMode = value;
                    if (listener != null)
                    {
                        if (dataGroupEditorSelectionMode == DataGroupEditorSelectionMode.Off)
                        {
                            listener.StopListener();
                        }
                        else if (oldMode == DataGroupEditorSelectionMode.Off)
                        {
                            // IsWorking stays true until the listener reports that it has started;
                            // after that, each click goes to MouseClickHandler.
                            IsWorking = true;
                            listener.StartListener((s) =>
                            {
                                IsWorking = false;
                            },
                            MouseClickHandler);
                        }
                    }

                    RaisePropertyChanged(() => DataGroupEditorSelectionMode);
                }
            }
        }


        private TreeNode documentTree;

        public string GroupName { get; set; }
        public string TableName { get; set; }
        public bool IsList { get; set; }
        private float minDataQuality;
        public float MinDataQuality
        {
            get => minDataQuality;

            set
            {
                if (minDataQuality != value)
                {
                    minDataQuality = value;
                    RaisePropertyChanged(() => MinDataQuality);
                }
            }
        }

        public SaveDataMethod SaveDataMethod { get; set; }
        public AddColumnMethod AddColumnMethod { get; set; }
        public bool SaveUrl { get; set; }
        public string DataSeparator { get; set; }

        private string xcPath;
        public string XcPath
        {
            get => xcPath;

            set
            {
                if (xcPath != value)
                {
                    // If a different value is null or empty, "/html" is stored instead. A null
                    // assigned while the field is already null is skipped by the check above, so
                    // the field stays null.
                    if (string.IsNullOrEmpty(value))
                    {
                        value = "/html";
                    }

                    try
                    {
                        xcPath = value;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }

                    RaisePropertyChanged(() => XcPath);
                }
            }
        }

        private bool isWorking;
        public bool IsWorking
        {
            get => isWorking;

            set
            {
                // This notifies on every set, even when the value is unchanged.
                isWorking = value;
                RaisePropertyChanged(() => IsWorking);
            }
        }

        private DataGroup dataGroup;

        public DataGroupEditorViewModel()
        {
            dataGroup = new DataGroup();
        }

        private AsyncWebDriver driver;
        public DataGroupEditorViewModel(AsyncWebDriver asyncWebDriver)
        {
            driver = asyncWebDriver;
            listener = new MouseListener(driver);
        }

        /// <summary>
        /// Supplies the group that the save command later writes back into. A group without an area
        /// element gets the path "html". Setting the mode to Off stops a listener left running from
        /// earlier use.
        /// </summary>
        public void Start(DataGroup dataGroup)
        {
            this.dataGroup = dataGroup;

            AddColumnMethod = dataGroup.AddColumnMethod;
            SaveDataMethod = dataGroup.SaveDataMethod;
            TableName = dataGroup.TableName;
            GroupName = dataGroup.GroupName;
            IsList = dataGroup.IsList;
            MinDataQuality = dataGroup.MinDataQuality;
            SaveUrl = dataGroup.SaveUrl;
            XcPath = dataGroup.AreaElement != null ? dataGroup.AreaElement.XcPath : "html";
            DataGroupEditorSelectionMode = DataGroupEditorSelectionMode.Off;

            // Passing null notifies every property, because GroupName, TableName and the other
            // auto-properties raise no notification of their own.
            RaisePropertyChanged(null);
        }

        public ICommand CancelCommand => new DelegateCommand(_ => true, ExecuteCancelCommand);

        private void ExecuteCancelCommand(object obj)
        {
            BackToEdit();
        }

        private void BackToEdit()
        {
            UIAction.Invoke(() => { CloseView(); });
        }

        public ICommand SaveDataGroupCommand => new DelegateCommand(_ => true, ExecuteSaveDataGroupCommand);

        private void ExecuteSaveDataGroupCommand(object obj)
        {
            // This reverses the copy made in Start; XcPath is handled separately below.
            dataGroup.AddColumnMethod = AddColumnMethod;
            dataGroup.SaveDataMethod = SaveDataMethod;
            dataGroup.TableName = TableName;
            dataGroup.GroupName = GroupName;
            dataGroup.IsList = IsList;
            dataGroup.MinDataQuality = MinDataQuality;
            dataGroup.SaveUrl = SaveUrl;

            // The area path is written back only once the document tree has loaded and holds a
            // node for the path. Otherwise the group keeps its old area, while the other settings
            // are still saved. A group without an area gets one for the path.
            if (documentTree != null && documentTree.GetTreeNode(PathElement.ParseXcPath(XcPath)) != null)
            {
                dataGroup.AreaElement = dataGroup.AreaElement ?? new PathContainer();
                dataGroup.AreaElement.XcPath = XcPath;
            }

            BackToEdit();
        }

        public override void OnAttached()
        {
            IsWorking = true;
            // The callback can arrive later. Until it does, documentTree is null and saving leaves
            // the area path unchanged. A result that is not a TreeNode also leaves it null.
            driver.GetDocumentTree((t) =>
            {
                documentTree = t as TreeNode;
                IsWorking = false;
            });

            base.OnAttached();
        }

        private void MouseClickHandler(string xpath)
        {
            // The clicked element's path replaces XcPath through UIAction.Invoke, so the change
            // goes through the UI dispatch path.
            UIAction.Invoke(() =>
            {
                SetScope(xpath);
            });
        }

        private void SetScope(string xpath)
        {
            XcPath = xpath;
        }

        public override void OnDetached()
        {
            // Detaching stops the listener but leaves the selection mode as it is. Because the
            // setter only starts the listener on a change away from Off, re-attaching does not
            // restart it.
            if (listener != null)
            {
                listener.StopListener();
            }

            base.OnDetached();
        }

        public override void Dispose()
        {
            if (listener != null && driver != null)
            {
                listener.StopListener();
                listener = null;
            }
            base.Dispose();
        }

        public void HideSelectedElement()
        {
            if (listener != null)
            {
                // Passes null to clear the highlight the listener shows for the selected element.
                listener.HideSelection(null);
            }
        }
    }
}
