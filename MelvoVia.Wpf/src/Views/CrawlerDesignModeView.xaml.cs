/*
 * Creates a CrawlerDesignModeViewModel on the given driver, makes it the ViewModel and queues its
 * Start with the project context.
 */
using System;
using MelvoVia.Wpf.Models;
using MelvoVia.Wpf.ViewModels;
using MelvoVia.WebAccess;
using System.Windows.Threading;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for CrawlerDesignModeView
    /// </summary>
    public partial class CrawlerDesignModeView : BaseControl
    {
        public CrawlerDesignModeView(ProjectContext projectContext, AsyncWebDriver driver)
        {
            InitializeComponent();

            CrawlerDesignModeViewModel vm = new CrawlerDesignModeViewModel(driver);
            this.ViewModel = vm;
            // At ContextIdle, Start runs after the constructor returns and after pending input,
            // load and render work.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(projectContext);
                }));
        }
    }
}
