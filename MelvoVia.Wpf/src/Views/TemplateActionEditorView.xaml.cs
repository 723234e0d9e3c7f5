/*
 * Creates a TemplateActionEditorViewModel on the given driver as ViewModel, then starts it with
 * the action and the project from the dispatcher.
 */
using System;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.ViewModels;
using MelvoVia.WebAccess;
using System.Windows.Threading;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for TemplateActionEditorView
    /// </summary>
    public partial class TemplateActionEditorView : BaseControl
    {
        public TemplateActionEditorView(TemplateAction templateAction, Project project, AsyncWebDriver driver)
        {
            InitializeComponent();

            TemplateActionEditorViewModel vm = new TemplateActionEditorViewModel(driver);
            this.ViewModel = vm;
            // ContextIdle ranks below input, loading and rendering, so Start comes after those and
            // after the constructor.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(templateAction, project);
                }));
        }
    }
}
