/*
 * Creates a DataGroupEditorViewModel on the given driver, makes it the ViewModel and queues its
 * Start for the data group.
 */
using System;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.ViewModels;
using MelvoVia.WebAccess;
using System.Windows.Threading;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for DataGroupEditorView
    /// </summary>
    public partial class DataGroupEditorView : BaseControl
    {
        public DataGroupEditorView(DataGroup dataGroup, AsyncWebDriver driver)
        {
            InitializeComponent();

            DataGroupEditorViewModel vm = new DataGroupEditorViewModel(driver);
            this.ViewModel = vm;
            // Attached at once, so this can fire before the deferred Start has run.
            this.MouseEnter += (o, e) =>
                {
                    vm.HideSelectedElement();
                };

            // Start waits for ContextIdle, after higher-priority dispatcher work.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(dataGroup);
                }));
        }
    }
}
