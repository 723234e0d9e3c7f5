using MelvoVia.Wpf.Views;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace MelvoVia.Wpf.Forms
{
    /// <summary>
    /// Hosts the WPF views, one visible at a time. A view opened over another keeps that one
    /// below it; closing the top view shows the one below, and closing the last closes the form.
    /// </summary>
    public class WpfForm : Form
    {
        private const string DefaultText = "MelvoVia";
        private readonly ElementHost elementHost;
        private readonly List<BaseControl> views = new List<BaseControl>();

        public WpfForm()
        {
            Text = DefaultText;
            Size = new Size(1000, 750);
            elementHost = new ElementHost { Dock = DockStyle.Fill };
            Controls.Add(elementHost);
        }

        /// <summary>
        /// Replaces every open view with this one. Failures are thrown before the task is returned.
        /// </summary>
        public Task OpenViewAsync(BaseControl view)
        {
            while (views.Count > 0)
            {
                Release(views.Last());
            }
            views.Add(view);
            ShowView(view);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens a view over the current one, which is released or, to be shown again when this
        /// one closes, only detached.
        /// </summary>
        public void OpenView(BaseControl view, bool closeCurrentView)
        {
            var current = views.LastOrDefault();
            if (current != null)
            {
                if (closeCurrentView)
                {
                    Release(current);
                }
                else
                {
                    elementHost.Child = null;
                    current.HostForm = null;
                }
            }
            views.Add(view);
            ShowView(view);
        }

        public void CloseView(BaseControl view)
        {
            if (!views.Contains(view))
            {
                return;
            }
            var wasVisible = views.Last() == view;
            Release(view);
            if (views.Count == 0)
            {
                Close();
            }
            else if (wasVisible)
            {
                ShowView(views.Last());
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            while (views.Count > 0)
            {
                Release(views.Last());
            }
        }

        /// <summary>
        /// The host is set before the view loads, as BaseControl needs.
        /// </summary>
        private void ShowView(BaseControl view)
        {
            view.HostForm = this;
            elementHost.Child = view;
            Text = string.IsNullOrEmpty(view.Text) ? DefaultText : view.Text;
        }

        private void Release(BaseControl view)
        {
            views.Remove(view);
            if (elementHost.Child == view)
            {
                elementHost.Child = null;
            }
            // A view below the top one was detached when it was covered.
            if (view.HostForm != null)
            {
                view.HostForm = null;
            }
            view.Dispose();
        }
    }
}
