/*
 * Backs a project settings editor. Start copies a ProjectContext's project into bindable
 * properties, the user changes them through commands, and ExecuteSaveProjectCommand writes them
 * back and saves the project to ProjectFile. It also builds a command line that runs the project
 * unattended (the current executable plus SchedulerCommandArguments), and uses it to register and
 * delete Windows scheduled tasks through schtasks. Properties that feed SchedulerCommandArguments
 * raise change notifications for it, so a bound view always shows the current command. Start fills
 * Schedules and SchedulerCommand, which saving and scheduling read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using MelvoVia.DataModel.ApplicationSettings;
using MelvoVia.DataModel.Browser;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.Helpers;
using log4net;
using MelvoVia.Wpf.Models;
using MelvoVia.WebAccess;
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataAccess;

namespace MelvoVia.Wpf.ViewModels
{
    public class ProjectEditorViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the project's start URL and its extra URLs as one text, one URL per line;
        /// ExecuteSaveProjectCommand splits it back into the two project fields.
        /// </summary>
        public string StartUrl { get; set; }
        public DomainCookiesHandling DomainCookiesHandling { get; set; }

        private string projectFile;
        public string ProjectFile
        {
            get { return projectFile; }
            set
            {
                // Only SchedulerCommandArguments is notified here; callers that change the file
                // through the dialog raise ProjectFile themselves.
                projectFile = value;
                RaisePropertyChanged(() => SchedulerCommandArguments);
            }
        }
        public string DataFile { get; set; }
        public ImageLocation ImageLocation { get; set; }
        public bool KeepOriginalImageNames { get; set; }
        public bool IgnoreCrossDomainFrames { get; set; }
        public DataCollectorType DataCollectorType { get; set; }
        public string DataCollectorPluginFile { get; set; }
        public string SchedulerCommand { get; set; }
        public string SchedulerCommandArguments
        {
            get
            {
                // Reads the backing fields, so it always matches the last set values. For file
                // a.scr.xml with headless on and window size text W, it yields ` -c -i "a.scr.xml"
                // -b <browser type name> -h -w "W"`. The leading space lets it be appended
                // directly after the executable path.
                return string.Format(@" -c -i ""{0}"" -b {1}", projectFile, WebBrowserType.ToString()) +
                    (!HeadlessBrowser ? "" : " -h") +
                    (string.IsNullOrEmpty(WindowSizeInCommandMode) ? "" : " -w " + '"' + WindowSizeInCommandMode + '"');
            }
        }
        public bool AppendData { get; set; }

        private WebBrowserType webBrowserType;

        public WebBrowserType WebBrowserType
        {
            get { return webBrowserType; }
            set
            {
                // Notifies only on a real change, so setting the same browser type again refreshes
                // nothing.
                if (webBrowserType != value)
                {
                    webBrowserType = value;
                    RaisePropertyChanged(() => WebBrowserType);
                    RaisePropertyChanged(() => SchedulerCommandArguments);
                }
            }
        }

        private bool headlessBrowser;
        public bool HeadlessBrowser
        {
            get { return headlessBrowser; }
            set
            {
                if (headlessBrowser != value)
                {
                    headlessBrowser = value;
                    RaisePropertyChanged(() => HeadlessBrowser);
                    RaisePropertyChanged(() => SchedulerCommandArguments);
                }
            }
        }

        private string windowSizeInCommandMode;
        public string WindowSizeInCommandMode
        {
            get { return windowSizeInCommandMode; }
            set
            {
                // Set by the driver callback in Start; an empty or null value drops the -w option
                // from the command arguments.
                if (windowSizeInCommandMode != value)
                {
                    windowSizeInCommandMode = value;
                    RaisePropertyChanged(() => SchedulerCommandArguments);
                }
            }
        }

        private bool isWorking;
        public bool IsWorking
        {
            get { return isWorking; }
            // Raises a notification on every set, even when the value is unchanged.
            set { isWorking = value; RaisePropertyChanged(() => IsWorking); }
        }

        private bool isScheduleListExpanded;
        public bool IsScheduleListExpanded
        {
            get { return isScheduleListExpanded; }
            // Raises no change notification, so changes made in code are not pushed to the view.
            set { isScheduleListExpanded = value; }
        }
        public ExtendedObservableCollection<Schedule> Schedules { get; set; }
        /// <summary>
        /// Without a driver, Start skips the window size query, and the -w option stays absent
        /// unless set otherwise.
        /// </summary>
        public ProjectEditorViewModel()
        {
            // An empty project keeps projectContext non-null until Start replaces it with the real
            // context.
            projectContext = new ProjectContext { Project = new Project() };
        }
        public ProjectEditorViewModel(AsyncWebDriver asyncDriver)
        {
            projectContext = new ProjectContext { Project = new Project() };
            driver = asyncDriver;
        }

        private ProjectContext projectContext;
        private AsyncWebDriver driver;

        /// <summary>
        /// Must run before the view is used; it replaces the context, loads every editable field
        /// and fills Schedules with a copy of the project's schedule list.
        /// </summary>
        public void Start(ProjectContext projectContext)
        {
            this.projectContext = projectContext;
            var start = projectContext.Project.StartUrl;
            foreach (var url in projectContext.Project.Urls)
            {
                // Joins the start URL and the extra URLs with newlines. Example: start "a", Urls
                // [b, c] gives "a\r\nb\r\nc" on Windows. If the start URL is empty, the first
                // extra URL begins the text without a leading newline.
                start += string.IsNullOrEmpty(start) ? url : Environment.NewLine + url;
            }
            StartUrl = start;
            DomainCookiesHandling = projectContext.Project.DomainCookiesHandling;
            ProjectFile = projectContext.ProjectFile;
            DataFile = projectContext.Project.OutputSettings.DataFile;
            ImageLocation = projectContext.Project.OutputSettings.ImageLocation;
            KeepOriginalImageNames = projectContext.Project.OutputSettings.KeepOriginalImageNames;
            AppendData = projectContext.Project.OutputSettings.Append;
            IgnoreCrossDomainFrames = projectContext.Project.IgnoreCrossDomainFrames;
            DataCollectorType = projectContext.Project.DataCollectorType;
            DataCollectorPluginFile = projectContext.Project.DataCollectorPlugin;
            Schedules = new ExtendedObservableCollection<Schedule>(projectContext.Project.Schedules);
            // The browser type comes from the application settings, not from the project, and
            // setting it notifies the view.
            WebBrowserType = MelvoVia.DataAccess.AppSettingsAccess.Read().WebBrowserType;
            SchedulerCommand = "";

            using (var process = Process.GetCurrentProcess())
            {
                // The process handle is disposed by using. The path is wrapped in double quotes so
                // a path with spaces stays one token; CreateScheduledTask removes these quotes
                // again.
                SchedulerCommand = @"""" + process.MainModule.FileName + @"""";
            }

            // Called once after all assignments, because most properties set above are
            // auto-properties that raise no notification of their own.
            RaisePropertyChanged(null);

            // The callback sets the window size only when a page with a non-empty URL is reported.
            // Otherwise WindowSizeInCommandMode keeps its value.
            if(driver != null)
            driver.GetPageInfo(obj => 
            {
                var info = obj as PageInfo;
                if (info != null && !string.IsNullOrEmpty(info.Url))
                {
                    WindowSizeInCommandMode = WindowSettings.ConvertToString(info.Position.X, info.Position.Y, info.Size.Width, info.Size.Height);
                }
            });
        }

        public ICommand CancelCommand
        {
            get
            {
                // Each read of the property returns a new command instance, and it can always
                // execute. Cancelling only closes the view; projectContext is left as Start found
                // it, so edits are dropped.
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteCancelCommand);
            }
        }

        private void ExecuteCancelCommand(object obj)
        {
            BackToEdit();
        }
        
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private void BackToEdit()
        {
            // Closing goes through UIAction, so it can be triggered from code that is not on the
            // UI thread.
            UIAction.Invoke(() =>
            {
                CloseView.Invoke();
            });
        }

        public ICommand SaveProjectCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteSaveProjectCommand);
            }
        }

        /// <summary>
        /// Copies every edited field into projectContext, saves the project, shows a toast and
        /// closes the view. Any exception is shown in a message box and the view stays open.
        /// </summary>
        public void ExecuteSaveProjectCommand(object obj)
        {
            try
            {
                var startUrls = new List<string>();
                // The pattern is the platform newline, which contains no regex metacharacters, and
                // empty lines are dropped. Example: "a\r\n\r\nb" gives [a, b]. A null StartUrl
                // makes Regex.Split throw, and the catch below reports it.
                foreach (var item in Regex.Split(StartUrl, Environment.NewLine))
                {
                    if (!string.IsNullOrEmpty(item))
                    { 
                        startUrls.Add(item);
                    }
                }
                if (startUrls.Count > 0)
                {
                    // The first non-empty line becomes the start URL and the rest become Urls.
                    // With no lines, Urls is emptied but the old start URL is kept.
                    projectContext.Project.StartUrl = startUrls[0];
                    startUrls.RemoveAt(0);
                }
                projectContext.Project.Urls = startUrls;
                projectContext.Project.DomainCookiesHandling = DomainCookiesHandling;
                projectContext.ProjectFile = ProjectFile;
                projectContext.Project.OutputSettings.DataFile = DataFile;
                projectContext.Project.OutputSettings.ImageLocation = ImageLocation;
                projectContext.Project.OutputSettings.KeepOriginalImageNames = KeepOriginalImageNames;
                projectContext.Project.IgnoreCrossDomainFrames = IgnoreCrossDomainFrames;
                projectContext.Project.DataCollectorType = DataCollectorType;
                projectContext.Project.DataCollectorPlugin = DataCollectorPluginFile;
                projectContext.Project.Schedules = Schedules.ToList();
                projectContext.Project.OutputSettings.Append = AppendData;
                // Applies the saved frame setting to the static WindowVisitor.SkipFrames, so it
                // takes effect in the running application as well as in the file.
                WindowVisitor.SkipFrames = projectContext.Project.IgnoreCrossDomainFrames;
                // Runs only after all fields are copied. If it throws, the in-memory project
                // already holds the edited values even though the file was not written.
                ProjectAccess.Save(projectContext.Project, ProjectFile);
                ShowToast("Project saved...", ToastDuration.Short);
                BackToEdit();
            }
            catch (Exception ex)
            {
                ShowMessageBox(ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
            }
        }

        public ICommand GetDataFileNameCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return CanExecuteGetDataFileNameCommand();
                    },
                    ExecuteGetDataFileNameCommand);
            }
        }
        private bool CanExecuteGetDataFileNameCommand()
        {
            return true;
        }
        private void ExecuteGetDataFileNameCommand(object obj)
        {
            // Each filter entry pairs a label with a pattern; the chosen extension is part of the
            // file name stored in DataFile.
            const string filter = "CSV Unicode|*.csv|Excel|*.xlsx|SQL script|*.sql|XML|*.xml|HTML|*.html";
            ShowSaveFileDialog(filter, null, (fileName) =>
            {
                DataFile = fileName;
                RaisePropertyChanged(() => DataFile);
            });
        }

        public ICommand GetDataCollectorPluginCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return CanGetDataCollectorPluginCommand();
                    },
                    ExecuteGetDataCollectorPluginCommand);
            }
        }
        private bool CanGetDataCollectorPluginCommand()
        {
            return true;
        }
        private void ExecuteGetDataCollectorPluginCommand(object obj)
        {
            const string filter = "Dlls|*.dll";
            ShowOpenFileDialog(filter, null, (fileName) =>
            {
                try
                {
                    // Loads the plugin first as a check; the file name is kept only if creating
                    // the plugin succeeds, and otherwise the error is shown and the old value
                    // stays.
                    DataCollectorPlugin.CreatePlugin(fileName);
                    DataCollectorPluginFile = fileName;
                    RaisePropertyChanged(() => DataCollectorPluginFile);
                }
                catch(Exception ex)
                {
                    ShowMessageBox(ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
                }
            });
        }

        public ICommand GetProjectFileNameCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return CanExecuteGetProjectFileNameCommand();
                    },
                    ExecuteGetProjectFileNameCommand);
            }
        }
        private bool CanExecuteGetProjectFileNameCommand()
        {
            return true;
        }
        private void ExecuteGetProjectFileNameCommand(object obj)
        {
            SelectProjectFileName();
        }

        /// <summary>
        /// Prompts the user to select a new project file
        /// </summary>
        /// <returns>whether the user completed the file selection process or cancelled it</returns>
        private bool SelectProjectFileName()
        {
            const string filter = "Project file|*.scr.xml";
            // Returns the dialog's result; the callback runs only when a file name was chosen, and
            // ExecuteGetProjectFileNameCommand ignores the result.
            return ShowSaveFileDialog(filter, null, (fileName) =>
            {
                ProjectFile = fileName;
                RaisePropertyChanged(() => ProjectFile);
            });
        }

        public ICommand EnableScheduleCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteEnableScheduleCommand);
            }
        }

        public void ExecuteEnableScheduleCommand(object obj)
        {
            // Acts only when the parameter is a Schedule; other values do nothing.
            var schedule = obj as Schedule;
            if (schedule != null)
            {
                if (schedule.IsEnabled)
                {
                    ShowMessageBox("The task has already been scheduled", MessageBoxButton.OK, MessageBoxResult.OK);
                }
                else
                {
                    // The task is registered before the flag is set. This method does not read the
                    // schtasks outcome, so IsEnabled becomes true whenever the call returns.
                    CreateScheduledTask(schedule);
                    schedule.IsEnabled = true;
                    // Reset is called so the list shows the changed IsEnabled flag.
                    Schedules.Reset();
                }
            }
        }

        public ICommand DisableScheduleCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteDisableScheduleCommand);
            }
        }

        public void ExecuteDisableScheduleCommand(object obj)
        {
            var schedule = obj as Schedule;
            if (schedule != null)
            {
                if (!schedule.IsEnabled)
                {
                    ShowMessageBox("The task has not been scheduled", MessageBoxButton.OK, MessageBoxResult.OK);
                }
                else
                {
                    // Deletes the task by the same stripped name used at creation, then clears the
                    // flag.
                    DeleteScheduledTask(schedule);
                    schedule.IsEnabled = false;
                    Schedules.Reset();
                }
            }
        }

        public ICommand RemoveScheduleCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteRemoveScheduleCommand);
            }
        }

        public void ExecuteRemoveScheduleCommand(object obj)
        {
            var schedule = obj as Schedule;
            if (schedule != null)
            {
                // Only removes the entry from the edited list; an enabled task stays registered
                // with the task scheduler. The project file changes only on save.
                Schedules.Remove(schedule);
            }
        }

        public ICommand CreateScheduleCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteCreateScheduleCommand);
            }
        }

        public void ExecuteCreateScheduleCommand(object obj)
        {
            var schedule = new Schedule();
            // Builds ProductName\Host, two spaces, then the schedule's Id in upper case inside
            // braces. The backslash places the task in a folder named after the product in Task
            // Scheduler, and the Id keeps names of different schedules apart.
            schedule.TaskName = Locations.ProductName + "\\" + projectContext.Project.Host + "  {" + schedule.Id.ToString().ToUpper() + "}";
            if (schedule != null)
            {
                Schedules.Add(schedule);
            }
        }

        public void CreateScheduledTask(Schedule schedule)
        {
            // The /TR value sits inside double quotes, so the quotes around the executable path
            // are removed and replaced by single quotes. Double quotes inside the arguments become
            // single quotes too. Format item 4 is used twice, giving the start date as MM/dd/yyyy
            // and the start time as HH:mm from the same StartDateTime, with these separators in
            // any culture.
            string arguments = string.Format(CultureInfo.InvariantCulture, @"/Create  /TR ""'{0}' {1}"" /SC {2} /MO {3}  /SD {4:MM/dd/yyyy} /ST {4:HH:mm} /TN ""{5}""",
                SchedulerCommand.Replace(@"""", ""),
                SchedulerCommandArguments.Replace(@"""", @"'"),
                schedule.Frequency.ToString().ToUpperInvariant(),
                schedule.Interval,
                schedule.StartDateTime,
                StripQuotes(schedule.TaskName));

           // Uses SchedulerCommandArguments at call time, so the task runs the current project
           // file, browser type, headless flag and window size.
           StartProcess("schtasks", arguments);
        }

        public void DeleteScheduledTask(Schedule schedule)
        {
            // /F deletes without a confirmation prompt. The name is stripped the same way as in
            // CreateScheduledTask so it matches the created task.
            string arguments = string.Format(@"/Delete  /TN ""{0}"" /F", StripQuotes(schedule.TaskName));

            StartProcess("SCHTASKS", arguments);
        }

        private static string StripQuotes(string value)
        {
            // Removes every double quote so the name cannot end the quoted /TN value early; for
            // example a"b becomes ab. Null passes through unchanged.
            return value == null ? null : value.Replace(@"""", "");
        }


        public ICommand StartSchedulerCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteStartSchedulerCommand);
            }
        }

        private void ExecuteStartSchedulerCommand(object obj)
        {
            // Opens the Task Scheduler console so the created tasks can be inspected; no arguments
            // are passed.
            StartProcess("Taskschd.msc", null);
        }

        public ICommand CopyCommand
        {
            get
            {
                return new DelegateCommand(
                    obj =>
                    {
                        return true;
                    },
                    ExecuteCopyCommand);
            }
        }

        private void ExecuteCopyCommand(object obj)
        {
            // Copies the full command line, quoted executable path plus arguments, so the project
            // can be run by hand the same way the scheduled task runs it.
            ClipboardSetText(SchedulerCommand + " " + SchedulerCommandArguments);
        }

    }

}
