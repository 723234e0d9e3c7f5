/*
 * Creates a ProjectEditorViewModel on the given driver as ViewModel and starts it with the project
 * context from the dispatcher.
 */
using System;
using MelvoVia.Wpf.Models;
using MelvoVia.Wpf.ViewModels;
using MelvoVia.WebAccess;
using System.Windows.Threading;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for ProjectEditorView
    /// </summary>
    public partial class ProjectEditorView : BaseControl
    {
        public ProjectEditorView(ProjectContext projectContext, AsyncWebDriver driver)
        {
            InitializeComponent();

            ProjectEditorViewModel vm = new ProjectEditorViewModel(driver);
            this.ViewModel = vm;
            // Queued at ContextIdle: Start follows the constructor and any pending input, load and
            // render work.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(projectContext);
                }));
        }
    }
}
