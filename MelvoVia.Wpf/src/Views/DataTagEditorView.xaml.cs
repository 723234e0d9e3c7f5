using System;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Wpf.ViewModels;
using MelvoVia.WebAccess;
using System.Windows.Threading;
using System.Windows;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for DataTagEditorView
    /// </summary>
    public partial class DataTagEditorView : BaseControl
    {
        /// <summary>
        /// Creates the tag editor's view model from the driver and wires its hooks through
        /// ViewModel. Moving the pointer into the view hides the page element highlighted in the
        /// browser. Start is queued at ContextIdle, so it runs after the constructor and pending
        /// layout and render work have finished.
        /// </summary>
        public DataTagEditorView(DataTag dataTag, AsyncWebDriver driver)
        {
            InitializeComponent();

            DataTagEditorViewModel vm = new DataTagEditorViewModel(driver);
            this.ViewModel = vm;
            this.MouseEnter += (o, e) =>
                {
                    vm.HideSelectedElement();
                };

            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(dataTag);
                }));
        }
    }
}
