/*
 * Hosts the template editor for a project. It also makes sure that unfinished data grid edits are
 * committed before the user switches tabs. The view model is created at once, but Start and the
 * hover hook that hides the selected browser element wait for a ContextIdle dispatcher callback.
 * Because of that, hovering before Start has run does nothing.
 */
using MelvoVia.Wpf.Models;
using MelvoVia.Wpf.ViewModels;
using MelvoVia.WebAccess;
using System.Windows.Input;
using System.Windows.Threading;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WebDriver = OpenQA.Selenium.IWebDriver;

namespace MelvoVia.Wpf.Views
{
    /// <summary>
    /// Interaction logic for TemplateEditorView.xaml
    /// </summary>
    public partial class TemplateEditorView : BaseControl
    {
        public TemplateEditorView(ProjectContext projectContext, AsyncWebDriver driver)
        {
            InitializeComponent();

            TemplateEditorViewModel vm = new TemplateEditorViewModel(driver);
            this.ViewModel = vm;

            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                () =>
                {
                    vm.Start(projectContext);
                    this.MouseEnter += (o, e) =>
                    {
                        vm.HideSelectedElement();
                    };
                }));
        }

        /// <summary>
        /// Preview fires before the tab changes, so row edits in the three grids are committed
        /// while they are still in the visual tree.
        /// </summary>
        private void TabControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsUnderTabHeader(e.OriginalSource as DependencyObject))
            {
                CommitTables(DataGridDataTags);
                CommitTables(DataGridActions);
                CommitTables(DataGridDataGroups);
            }
        }

        /// <summary>
        /// Returns true when the element is a TabItem or has one as a visual ancestor, and false
        /// when the walk reaches the root without finding one.
        /// </summary>
        private bool IsUnderTabHeader(DependencyObject control)
        {
            if (control is TabItem)
            {
                return true;
            }
            var parent = VisualTreeHelper.GetParent(control);
            if (parent == null)
            {
                return false;
            }
            return IsUnderTabHeader(parent);
        }

        /// <summary>
        /// Stops descending at the first DataGrid on each branch, and commits its current row with
        /// exitEditingMode true.
        /// </summary>
        private void CommitTables(DependencyObject control)
        {
            if (control is DataGrid)
            {
                (control as DataGrid).CommitEdit(DataGridEditingUnit.Row, true);
            }
            else
            {
                var childCount = VisualTreeHelper.GetChildrenCount(control);
                for (var c = 0; c < childCount; c++)
                {
                    CommitTables(VisualTreeHelper.GetChild(control, c));
                }
            }
        }

        /// <summary>
        /// A left click opens the button's context menu just below the button.
        /// </summary>
        private void DropdownButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
            (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;
        }
    }
}
