using MelvoVia.DataAccess;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.Helpers;
using MelvoVia.WebAccess;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
namespace MelvoVia.Wpf.ViewModels
{
    public class TemplateActionEditorViewModel : BaseViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private BrowserCommand browserCommand;
        private bool isWorking;
        private TemplateAction TemplateAction;
        private AsyncWebDriver driver;

        public ActionType ActionType { get; set; }
        public BrowserCommand BrowserCommand
        {
            get => browserCommand;
            set
            {
                browserCommand = value;
                // ShowScript and ShowUrls derive from the command, so both must be re-raised when
                // it changes.
                RaisePropertyChanged(() => ShowScript);
                RaisePropertyChanged(() => ShowUrls);
            }
        }
        public Guid? ElementId { get; set; }
        public Guid? ChildTemplateId { get; set; }
        public ResponseType ResponseType { get; set; }
        public bool OpenNewTab { get; set; }
        public Project CurrentProject { get; set; }
        public int MaxActions { get; set; }

        public bool ShowUrls => BrowserCommand == BrowserCommand.JumpTo;
        public bool ShowScript => BrowserCommand == BrowserCommand.ClientScript || BrowserCommand == BrowserCommand.ExecuteScript;
        public bool AdvancedOptionsVisible { get; set; }

        public List<KeyValuePair<Guid?, string>> DataTags
        {
            get
            {
                // The null "(None)" entry is always first, so a null ElementId selects it. The
                // list is rebuilt on every read.
                var result = new List<KeyValuePair<Guid?, string>>
                {
                    new KeyValuePair<Guid?, string>(null, "(None)")
                };
                if (TemplateAction != null && TemplateAction.Template != null)
                {
                    result.AddRange(
                        TemplateAction.Template.DataGroups
                            .SelectMany(dg => dg.DataTags)
                            .Select(dt => new KeyValuePair<Guid?, string>(dt.Id, dt.FieldNameData))
                            .Distinct()
                            .OrderBy(dt => dt.Value)
                            .ToList());
                }
                return result;
            }
        }

        public List<KeyValuePair<Guid?, string>> ProjectTemplates
        {
            get
            {
                var result = new List<KeyValuePair<Guid?, string>>
                {
                    new KeyValuePair<Guid?, string>(null, "(None)")
                };
                if (Templates != null)
                {
                    result.AddRange(
                        Templates.Select(dt => new KeyValuePair<Guid?, string>(dt.Id, dt.TemplateName))
                            .OrderBy(dt => dt.Value)
                            .ToList());
                }
                return result;
            }
        }

        public List<Template> Templates { get; set; }
        public string Urls { get; set; }
        public string Script { get; set; }
        public double ActionDelay { get; set; }

        public bool IsWorking
            {
            get => isWorking;
            set
            {
                isWorking = value;
                RaisePropertyChanged(() => IsWorking);
            }

        }

        public TemplateActionEditorViewModel()
        {
            TemplateAction = new TemplateAction();
            Templates = new List<Template>();
        }

        public TemplateActionEditorViewModel(AsyncWebDriver asyncWebDriver)
        {
            driver = asyncWebDriver;
            TemplateAction = new TemplateAction();
            Templates = new List<Template>();
        }

        /// <summary>
        /// Starts the editing session for a template action
        /// </summary>
        /// <param name="TemplateAction">Action to edit</param>
        /// <param name="project">Project the action belongs to</param>
        public void Start(TemplateAction TemplateAction, Project project)
        {
            this.TemplateAction = TemplateAction;
            this.CurrentProject = project;
            ActionType = TemplateAction.ActionType;
            BrowserCommand = TemplateAction.BrowserCommand;
            if (CurrentProject != null)
            {
                // Without a project, Templates keeps its previous list.
                Templates = CurrentProject.GetTemplates();
            }
            ElementId = TemplateAction.Element?.Id;
            ChildTemplateId = TemplateAction.ChildTemplate?.Id;
            ResponseType = TemplateAction.ResponseType;
            OpenNewTab = TemplateAction.OpenNewTab;
            // Joined with the same separator that saving splits on, so the URL list makes the
            // round trip unchanged.
            Urls = string.Join(Environment.NewLine, TemplateAction.Urls);
            Script = TemplateAction.Script;
            MaxActions = TemplateAction.MaxActions;
            ActionDelay = TemplateAction.ActionDelay;
            // Advanced options start open only for ExecuteScript.
            AdvancedOptionsVisible = TemplateAction.BrowserCommand == BrowserCommand.ExecuteScript;
            // The plain properties raise no change events of their own, so a null name refreshes
            // every binding at once.
            RaisePropertyChanged(null);
            // The selections are raised again after the full refresh so they are re-applied once
            // the option lists are rebuilt.
            RaisePropertyChanged(() => ChildTemplateId);
            RaisePropertyChanged(() => ElementId);
        }

        public ICommand CancelCommand => new DelegateCommand(obj => true, ExecuteCancelCommand);

        private void ExecuteCancelCommand(object obj)
        {
            BackToEdit();
        }


        /// <summary>
        /// Closes the view
        /// </summary>
        private void BackToEdit()
        {
            UIAction(() =>
            {
                CloseView();
            });
        }


        public ICommand SaveTemplateActionCommand => new DelegateCommand(obj => true, ExecuteSaveTemplateActionCommand);

        private void ExecuteSaveTemplateActionCommand(object obj)
        {
            TemplateAction.ActionType = ActionType;
            TemplateAction.BrowserCommand = BrowserCommand;
            // ElementId null, or an id not found among the template's tags, clears the target
            // field.
            TemplateAction.Element = TemplateAction.Template.DataGroups.SelectMany(dg => dg.DataTags).Where(dt => dt.Id == ElementId).FirstOrDefault();
            // A Click action never keeps a follow-on template. With no selection, or an id that
            // matches no loaded template, FirstOrDefault leaves it null.
            TemplateAction.ChildTemplate = ChildTemplateId == null || ActionType == ActionType.Click ? null : Templates.Where(t => t.Id == ChildTemplateId).FirstOrDefault();
            TemplateAction.ResponseType = ResponseType;
            TemplateAction.OpenNewTab = OpenNewTab;
            // Each line becomes one URL and blank lines are dropped, so "a", "", "b" saves as two
            // URLs. Null text saves an empty list.
            TemplateAction.Urls = Urls != null ? Urls.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();
            // The script is stored only for the two script commands; any other command saves it as
            // null, so switching away from a script command discards the text.
            TemplateAction.Script = browserCommand == BrowserCommand.ClientScript || browserCommand == BrowserCommand.ExecuteScript ? Script : null;
            TemplateAction.MaxActions = MaxActions;
            TemplateAction.ActionDelay = ActionDelay;

            // Runs after every value is written back, so the project refreshes from the saved
            // choices.
            CurrentProject?.Init();

            BackToEdit();
        }

        public ICommand UnlinkCommand => new DelegateCommand(obj => true, ExecuteUnlinkCommand);

        private void ExecuteUnlinkCommand(object obj)
        {
            UnlinkElement();
        }


        private void UnlinkElement()
        {
            ElementId = null;
            RaisePropertyChanged(() => ElementId);
        }

        private void UnlinkToEdit()
        {
            UIAction(() =>
            {
            });
        }


        public ICommand AttachProjectCommand => new DelegateCommand(obj => CanExecuteAttachProjectCommand(), ExecuteAttachProjectCommand);

        private bool CanExecuteAttachProjectCommand()
        {
            return true;
        }

        private void ExecuteAttachProjectCommand(object obj)
        {
            SelectProjectFileName();
        }

        private bool SelectProjectFileName()
        {
            string filters = "Project file|*.scr.xml";
            return ShowOpenFileDialog(filters, null, fileName =>
            {
                // A path that no longer exists is ignored without a message.
                if (File.Exists(fileName))
                {
                    log.Debug("Attaching project " + fileName);
                    Project project = ProjectAccess.Read(fileName);
                    var projectTemplates = project.GetTemplates();
                    // The "* " prefix marks templates from an attached file in the list. The names
                    // are changed on the instances just read.
                    projectTemplates.ForEach(t => t.TemplateName = "* " + t.TemplateName);
                    Templates.AddRange(projectTemplates);
                    RaisePropertyChanged(() => Templates);
                    // The attached project's root template becomes the selected follow-on
                    // template.
                    ChildTemplateId = project.Template.Id;
                    RaisePropertyChanged(null);
                    RaisePropertyChanged(() => ChildTemplateId);
                    log.Debug("Project attached");
                }
            });
        }
    }
}
