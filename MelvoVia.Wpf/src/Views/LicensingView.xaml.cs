/*
 * Makes a LicensingViewModel the ViewModel and starts it from the dispatcher at ContextIdle, after
 * the constructor has returned.
 */
using System;
using MelvoVia.Wpf.ViewModels;
using System.Windows.Threading;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for LicensingView
    /// </summary>
    public partial class LicensingView : BaseControl
    {
        public LicensingView()
        {
            InitializeComponent();

            LicensingViewModel vm = new LicensingViewModel();
            this.ViewModel = vm;
            // Input, loading and rendering outrank ContextIdle, so they go first.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start();
                }));
        }
    }
}
