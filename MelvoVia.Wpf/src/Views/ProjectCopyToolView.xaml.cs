/*
 * Makes a ProjectCopyToolViewModel the ViewModel and starts it with the source project file once
 * the dispatcher reaches ContextIdle.
 */
using System;
using MelvoVia.Wpf.ViewModels;
using System.Windows.Threading;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for ProjectCopyToolView
    /// </summary>
    public partial class ProjectCopyToolView : BaseControl
    {
        public ProjectCopyToolView(string sourceProjectFile)
        {
            InitializeComponent();

            ProjectCopyToolViewModel vm = new ProjectCopyToolViewModel();
            this.ViewModel = vm;
            // BeginInvoke only queues the call, so Start never runs inside this constructor.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(sourceProjectFile);
                }));
        }
    }
}
