/*
 * Prepares a copy of a project file under a new name. Start checks that the source exists,
 * proposes a new file name in the same folder, reads the project and collects its Variable data
 * tags for editing. The save command writes the project to ProjectFile and closes the view. Two
 * browse commands pick the output data file and the project file name through save dialogs. Errors
 * are shown in a message box. A design-time subclass builds a small project in memory instead of
 * reading a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using MelvoVia.DataAccess;
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.Helpers;
using log4net;

namespace MelvoVia.Wpf.ViewModels
{
    public class ProjectCopyToolViewModel : BaseViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<DataTag> DataTags { get; set; }

        public string ProjectFile { get; set; }

        public ProjectCopyToolViewModel()
        {
            DataTags = new List<DataTag>();
        }

        public void Start(string sourceProjectFile)
        {
            try
            {
                // A missing source file shows a message and closes the view before anything is
                // read.
                if (!File.Exists(sourceProjectFile))
                {
                    ShowMessageBox("Project file does not exist", MessageBoxButton.OK, MessageBoxResult.OK);
                    Close();
                    return;
                }

                // Replace removes the ".scr.xml" suffix. For "orders.scr.xml", the base name
                // "orders" is passed with the source folder and the ".scr.xml" extension to
                // Locations.GetNewFilename.
                ProjectFile = Locations.GetNewFilename(Path.GetDirectoryName(sourceProjectFile), Path.GetFileName(sourceProjectFile).Replace(".scr.xml", ""), ".scr.xml");

                Project = ProjectAccess.Read(sourceProjectFile);

                // SetDataTags reads Project, so it must run after the project is loaded.
                SetDataTags();

                RaisePropertyChanged(null);
            }
            catch (Exception e)
            {
                ShowMessageBox(e.Message, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        protected void SetDataTags()
        {
            // Gathers tags from every data group of every template returned by GetTemplates,
            // flattened into one list. Only tags whose capture type is Variable are kept.
            DataTags = Project.GetTemplates().SelectMany(t => t.DataGroups).SelectMany(dg => dg.DataTags).Where(dt => dt.DataCaptureType == DataCaptureType.Variable).ToList();

            RaisePropertyChanged(() => DataTags);
        }

        public Project Project { get; set; }

        public ICommand CancelCommand => new DelegateCommand(_ => true, ExecuteCancelCommand);
        private void ExecuteCancelCommand(object obj)
        {
            Close();
        }

        private void Close()
        {
            UIAction.Invoke(() => { CloseView(); });
        }

        public ICommand SaveProjectCommand => new DelegateCommand(_ => true, ExecuteSaveProjectCommand);
        public void ExecuteSaveProjectCommand(object obj)
        {
            try
            {
                // With a null ProjectFile nothing is saved and the view stays open.
                if (ProjectFile != null)
                {
                    ProjectAccess.Save(Project, ProjectFile);
                    Close();
                }
            }
            catch (Exception e)
            {
                ShowMessageBox(e.Message, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        public ICommand GetDataFileNameCommand => new DelegateCommand(_ => CanExecuteGetDataFileNameCommand(), ExecuteGetDataFileNameCommand);

        private bool CanExecuteGetDataFileNameCommand()
        {
            return true;
        }

        private void ExecuteGetDataFileNameCommand(object obj)
        {
            SelectDataFileName();
        }

        private bool SelectDataFileName()
        {
            var filters = "CSV Unicode|*.csv|Excel|*.xlsx|SQL script|*.sql|XML|*.xml|HTML|*.html";

            // The callback stores the chosen name as the project's output data file and notifies
            // the view.
            return ShowSaveFileDialog(filters, null, (fileName) =>
            {
                Project.OutputSettings.DataFile = fileName;

                RaisePropertyChanged(() => Project.OutputSettings.DataFile);
            });
        }

        public ICommand GetProjectFileNameCommand => new DelegateCommand(_ => CanExecuteGetProjectFileNameCommand(), ExecuteGetProjectFileNameCommand);

        private bool CanExecuteGetProjectFileNameCommand()
        {
            return true;
        }

        private void ExecuteGetProjectFileNameCommand(object obj)
        {
            SelectProjectFileName();
        }

        private bool SelectProjectFileName()
        {
            var filters = "Project file|*.scr.xml";

            // The chosen name replaces the proposed copy name that Start set.
            return ShowSaveFileDialog(filters, null, (fileName) =>
            {
                ProjectFile = fileName;

                RaisePropertyChanged(() => ProjectFile);
            });
        }
    }

    /// <summary>
    /// Gives the designer sample data. The constructor sets ProjectFile and Project directly, so no
    /// file is read and Start is not needed.
    /// </summary>
    public class ProjectCopyToolDesignViewModel : ProjectCopyToolViewModel
    {
        public ProjectCopyToolDesignViewModel()
        {
            ProjectFile = @"c:\test\scr.xml";

            Project = GetDesignTimeProject();
            SetDataTags();
            this.RaisePropertyChanged(null);
        }

        /// <summary>
        /// Builds one template with group "List1" holding three tags. The third tag is the click
        /// element of a child action whose child template holds group "List2" with one Link tag.
        /// SetDataTags keeps f1 and f2 (both Variable) and drops f4. Whether f3 is kept depends on
        /// the default capture type, since it sets none.
        /// </summary>
        static Project GetDesignTimeProject()
        {
            var startUrl = "http://test.com/logon.aspx";

            var template = new Template() { AsyncScriptDelay = 0 };
            Project project = new Project() { Template = template, StartUrl = startUrl };

            var dataGroup = new DataGroup() { GroupName = "List1", IsList = false };

            template.DataGroups.Add(dataGroup);

            var dt1 =
                new DataTag(PathElement.ParseXcPath("/html/body/form/table/tbody/tr[2]/td[2]/Input"))
                {
                    FieldName = "f1",
                    DataCaptureType = DataCaptureType.Variable,
                    Data = "test"
                };

            dataGroup.DataTags.Add(dt1);

            var dt2 =
                new DataTag(PathElement.ParseXcPath("/html/body/form/table/tbody/tr[3]/td[2]/Input"))
                {
                    FieldName = "f2",
                    DataCaptureType = DataCaptureType.Variable,
                    Data = "123"
                };

            dataGroup.DataTags.Add(dt2);

            var dt3 =
                new DataTag(PathElement.ParseXcPath("/html/body/form/Input"))
                {
                    FieldName = "f3"
                };

            dataGroup.DataTags.Add(dt3);

            var childTemplate = new Template() { AsyncScriptDelay = 0 };
            var clickAction = new TemplateAction()
            {
                BrowserCommand = BrowserCommand.Click,
                Element = dt3,
                ActionType = ActionType.Child,
                ResponseType = ResponseType.Sync,
                ChildTemplate = childTemplate
            };

            template.TemplateActions.Add(clickAction);

            DataGroup childGroup = new DataGroup() { GroupName = "List2", IsList = false };

            childTemplate.DataGroups.Add(childGroup);

            var dt4 =
                new DataTag(PathElement.ParseXcPath("/html/body/p/img"))
                {
                    FieldName = "f4",
                    DataCaptureType = DataCaptureType.Link,
                    Data = "test"
                };
            childGroup.DataTags.Add(dt4);

            project.Init();

            return project;
        }
    }
}
