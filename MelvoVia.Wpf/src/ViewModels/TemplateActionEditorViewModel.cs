/*
 * Edits one TemplateAction through a set of bindable copies of its fields. Start copies the
 * action's values into the properties and refreshes every binding, the view edits them, and the
 * save command writes them back, calls Init on the current project and closes the view; cancel
 * closes without writing anything. The DataTags and ProjectTemplates lists are rebuilt each time
 * they are read, each led by a "(None)" entry with a null key. The Templates list begins with the
 * current project's templates and can grow by attaching a project file, whose templates get a "* "
 * prefix. Saving reads the Template of the action passed to Start.
 */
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
        private TemplateAction templateAction;
        /// <summary>
        /// Set only by the constructor that takes a driver; the parameterless constructor leaves it
        /// null.
        /// </summary>
        private AsyncWebDriver driver;

        public ActionType ActionType { get; set; }
        /// <summary>
        /// The setter notifies ShowScript and ShowUrls, which derive from this value, but raises no
        /// change for BrowserCommand itself.
        /// </summary>
        public BrowserCommand BrowserCommand
        {
            get => browserCommand;
            set
            {
                browserCommand = value;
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

        /// <summary>
        /// The "(None)" entry is added before the sort, so it stays first and matches a null
        /// ElementId. Distinct compares key and name together, so a tag reached through two data
        /// groups appears once, while two tags sharing a name but not an Id both stay.
        /// </summary>
        public List<KeyValuePair<Guid?, string>> DataTags
        {
            get
            {
                var result = new List<KeyValuePair<Guid?, string>>
                {
                    new KeyValuePair<Guid?, string>(null, "(None)")
                };
                if (templateAction != null && templateAction.Template != null)
                {
                    result.AddRange(
                        templateAction.Template.DataGroups
                            .SelectMany(dg => dg.DataTags)
                            .Select(dt => new KeyValuePair<Guid?, string>(dt.Id, dt.FieldNameData))
                            .Distinct()
                            .OrderBy(kv => kv.Value)
                            .ToList());
                }
                return result;
            }
        }

        /// <summary>
        /// Unlike DataTags there is no Distinct, so attaching the same project twice lists its
        /// templates twice.
        /// </summary>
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
                        Templates.Select(t => new KeyValuePair<Guid?, string>(t.Id, t.TemplateName))
                            .OrderBy(kv => kv.Value)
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

        /// <summary>
        /// The driver stays null here; Templates starts empty until Start or an attach fills it.
        /// </summary>
        public TemplateActionEditorViewModel()
        {
            templateAction = new TemplateAction();
            Templates = new List<Template>();
        }

        public TemplateActionEditorViewModel(AsyncWebDriver asyncWebDriver)
        {
            driver = asyncWebDriver;
            templateAction = new TemplateAction();
            Templates = new List<Template>();
        }

        /// <summary>
        /// Starts the editing session for a template action
        /// </summary>
        /// <param name="templateAction">Action to edit</param>
        /// <param name="project">Project the action belongs to</param>
        public void Start(TemplateAction templateAction, Project project)
        {
            // The auto-properties below raise no change notifications when assigned, which is why
            // the full refresh follows the copy.
            this.templateAction = templateAction;
            this.CurrentProject = project;
            ActionType = templateAction.ActionType;
            BrowserCommand = templateAction.BrowserCommand;
            if (CurrentProject != null)
            {
                Templates = CurrentProject.GetTemplates();
            }
            ElementId = templateAction.Element?.Id;
            ChildTemplateId = templateAction.ChildTemplate?.Id;
            ResponseType = templateAction.ResponseType;
            OpenNewTab = templateAction.OpenNewTab;
            // Each URL becomes one line of text, for example ["a", "b"] becomes "a", a newline,
            // then "b"; saving splits the lines back.
            Urls = string.Join(Environment.NewLine, templateAction.Urls);
            Script = templateAction.Script;
            MaxActions = templateAction.MaxActions;
            ActionDelay = templateAction.ActionDelay;
            // Set only from the command stored on the action, so changing BrowserCommand in the
            // editor does not update it.
            AdvancedOptionsVisible = templateAction.BrowserCommand == BrowserCommand.ExecuteScript;
            RaisePropertyChanged(null);
            // These two are raised once more after the full refresh, so their change arrives after
            // the lists they select from have been refreshed.
            RaisePropertyChanged(() => ChildTemplateId);
            RaisePropertyChanged(() => ElementId);
        }

        /// <summary>
        /// Each read of the property builds a new command that can always execute.
        /// </summary>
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
            templateAction.ActionType = ActionType;
            templateAction.BrowserCommand = BrowserCommand;
            // The element is looked up among all data tags of the action's template; a null
            // ElementId or no match stores null, which is how an unlink takes effect.
            templateAction.Element = templateAction.Template.DataGroups.SelectMany(dg => dg.DataTags).Where(dt => dt.Id == ElementId).FirstOrDefault();
            // Click actions never keep a child template. Otherwise the match is searched in
            // Templates, which includes templates from attached projects.
            templateAction.ChildTemplate = ChildTemplateId == null || ActionType == ActionType.Click ? null : Templates.Where(t => t.Id == ChildTemplateId).FirstOrDefault();
            templateAction.ResponseType = ResponseType;
            templateAction.OpenNewTab = OpenNewTab;
            // Blank lines are dropped, so "a", an empty line, then "b" saves as two URLs; a null
            // text saves an empty list.
            templateAction.Urls = Urls != null ? Urls.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();
            // The script is kept only for the two script commands; any other command saves null
            // and discards the edited text.
            templateAction.Script = browserCommand == BrowserCommand.ClientScript || browserCommand == BrowserCommand.ExecuteScript ? Script : null;
            templateAction.MaxActions = MaxActions;
            templateAction.ActionDelay = ActionDelay;

            CurrentProject?.Init();

            BackToEdit();
        }

        public ICommand UnlinkCommand => new DelegateCommand(obj => true, ExecuteUnlinkCommand);

        private void ExecuteUnlinkCommand(object obj)
        {
            UnlinkElement();
        }


        /// <summary>
        /// Only the selection is cleared; the action's Element changes when the save command runs.
        /// </summary>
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

        /// <summary>
        /// The callback runs with the chosen file name and does nothing if the file does not exist.
        /// The returned result of ShowOpenFileDialog is ignored by the command that calls this
        /// method.
        /// </summary>
        private bool SelectProjectFileName()
        {
            string filters = "Project file|*.scr.xml";
            return ShowOpenFileDialog(filters, null, fileName =>
            {
                if (File.Exists(fileName))
                {
                    log.Debug("Attaching project " + fileName);
                    Project project = ProjectAccess.Read(fileName);
                    var projectTemplates = project.GetTemplates();
                    // The "* " prefix marks attached templates in the list, for example "Login"
                    // becomes "* Login". It renames the template objects read from the file.
                    projectTemplates.ForEach(t => t.TemplateName = "* " + t.TemplateName);
                    Templates.AddRange(projectTemplates);
                    RaisePropertyChanged(() => Templates);
                    // The attached project's root template becomes the selected child template.
                    // The full refresh then rebuilds ProjectTemplates with the new entries before
                    // ChildTemplateId is raised again.
                    ChildTemplateId = project.Template.Id;
                    RaisePropertyChanged(null);
                    RaisePropertyChanged(() => ChildTemplateId);
                    log.Debug("Project attached");
                }
            });
        }
    }
}
