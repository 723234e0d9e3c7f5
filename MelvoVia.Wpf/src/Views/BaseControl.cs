/*
 * A UserControl base that connects a BaseViewModel's hooks to real WPF and WinForms UI, and links
 * the control to the WinForms host form it sits in. Setting ViewModel replaces every hook on the
 * model with code that uses this control's Dispatcher, host form, dialogs, clipboard and process
 * start, and then makes the model the DataContext. Setting HostForm calls the model's OnAttached
 * or OnDetached. That call only happens if ViewModel was already assigned, so subclasses set
 * ViewModel first. When the host form closes, HostClosed is raised, and Dispose passes disposal on
 * to the view model.
 */
using MelvoVia.Utilities;
using MelvoVia.Wpf.Forms;
using MelvoVia.Wpf.ViewModels;
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WinForms = System.Windows.Forms;

namespace MelvoVia.Wpf.Views
{
    public class BaseControl : UserControl, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static BaseControl()
        {
            // Overriding the default style key lets a theme style keyed on BaseControl apply to
            // this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseControl),
                new FrameworkPropertyMetadata(typeof(BaseControl)));
        }

        public string Text { get; set; }

        public BaseControl()
        {
            Loaded += BaseControl_Loaded;
        }

        /// <summary>
        /// The host form may be null when the control loads; in that case no close notification is
        /// wired.
        /// </summary>
        private void BaseControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (HostForm != null)
            {
                // Removed first, so a control loaded again is subscribed once.
                HostForm.FormClosed -= HostForm_FormClosed;
                HostForm.FormClosed += HostForm_FormClosed;
            }
        }

        private void HostForm_FormClosed(object sender, WinForms.FormClosedEventArgs e)
        {
            if (HostClosed != null)
            {
                // A new, plain RoutedEventArgs is passed, and the WinForms close details are
                // dropped.
                HostClosed(this, new RoutedEventArgs());
            }
        }

        private WpfForm hostForm;
        public WpfForm HostForm
        {
            get { return hostForm; }
            // A non-null value calls OnAttached and a null value calls OnDetached. Assigning the
            // same form twice calls OnAttached twice.
            set
            {
                hostForm = value;

                if (ViewModel != null)
                {
                    if (hostForm != null)
                    {
                        ViewModel.OnAttached();
                    }
                    else
                    {
                        ViewModel.OnDetached();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no host form, so view model requests made before hosting are
        /// silently dropped.
        /// </summary>
        protected void OpenView(BaseControl vw, bool closeCurrentView)
        {
            if (HostForm != null)
                HostForm.OpenView(vw, closeCurrentView);
        }

        protected void CloseView(BaseControl vw)
        {
            if (HostForm != null)
                HostForm.CloseView(vw);
        }

        /// <summary>
        /// Only the view model is disposed; the event subscriptions on the host form are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            if (ViewModel != null)
                ViewModel.Dispose();
        }

        public event RoutedEventHandler HostClosed;

        private BaseViewModel viewModel;
        public BaseViewModel ViewModel
        {
            get { return viewModel; }
            // The value must not be null, because its hooks are written to straight away. Each
            // assignment overwrites whatever hooks the model had before.
            set
            {
                viewModel = value;

                viewModel.UIAction = uiAction =>
                {
                    // BeginInvoke queues the action and returns without waiting, so callers must
                    // not expect its effects right after UIAction returns.
                    this.Dispatcher.BeginInvoke(uiAction);
                };

                viewModel.CloseView = () =>
                {
                    CloseView(this);
                };

                viewModel.OpenView = (vw, closeCurrentView) =>
                {
                    OpenView(vw, closeCurrentView);
                };

                viewModel.ShowMessageBox = (message, buttons, defaultResult) =>
                {
                    // Without a host form the default result is returned and no box appears.
                    // Otherwise the form's Text is the caption, and the Warning icon is always
                    // used.
                    return (HostForm == null) ?
                        defaultResult : MessageBox.Show(message, HostForm.Text, buttons, MessageBoxImage.Warning, defaultResult);
                };

                viewModel.ShowSaveFileDialog = (filter, fileName, onFileChosen) =>
                {
                    var dlg = new SaveFileDialog();
                    dlg.Filter = filter;
                    dlg.FileName = fileName;

                    // Returns true only if the user confirms and a callback was given. A cancelled
                    // dialog or a null callback both give false.
                    if (dlg.ShowDialog() == true)
                    {
                        if (onFileChosen != null)
                        {
                            onFileChosen(dlg.FileName);
                            return true;
                        }
                    }
                    return false;
                };

                viewModel.ShowOpenFileDialog = (filter, fileName, onFileChosen) =>
                {
                    var dlg = new OpenFileDialog();
                    dlg.Filter = filter;
                    dlg.FileName = fileName;

                    if (dlg.ShowDialog() == true)
                    {
                        if (onFileChosen != null)
                        {
                            onFileChosen(dlg.FileName);
                            return true;
                        }
                    }
                    return false;
                };

                viewModel.ShowToast = (message, duration) =>
                {
                    ShowToast(message, duration);
                };

                viewModel.StartFileProcess = fileName =>
                {
                    // File starts check that the target exists as a file or is a well-formed URI;
                    // plain process starts skip that check.
                    StartProcess(fileName, null, true);
                };

                viewModel.StartProcess = (fileName, args) =>
                {
                    StartProcess(fileName, args, false);
                };

                viewModel.ClipboardSetText = text =>
                {
                    Clipboard.SetText(text);
                };

                viewModel.SetTopMostWindow = (topMost) =>
                {
                    // Only writes TopMost when the value changes, and does nothing without a host
                    // form.
                    if (HostForm != null && HostForm.TopMost != topMost)
                        HostForm.TopMost = topMost;
                };

                viewModel.GetTopMostWindow = () =>
                {
                    return    HostForm == null ? false : HostForm.TopMost;
                };

                this.DataContext = viewModel;
            }
        }

        private void StartProcess(string fileName, string args, bool checkFileExistence)
        {
            log.Debug($"Starting process {fileName} {args}");

            // When the check is required and fails, the method does nothing: it neither logs nor
            // shows a message.
            if (!checkFileExistence || File.Exists(fileName) || Uri.IsWellFormedUriString(fileName, UriKind.RelativeOrAbsolute))
            {
                try
                {
                    using (var process = new Process()
                    {
                        StartInfo = { FileName = fileName, Arguments = args, CreateNoWindow = true }
                    })
                    {
                        process.Start();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Starting process failure ", ex);
                    // The caption is the host form's title, or this control's own Text when it is
                    // not hosted.
                    MessageBox.Show(ex.Message, HostForm != null ? HostForm.Text : Text);
                }
            }
        }

        /// <summary>
        /// Show a toast for a while.
        /// </summary>
        /// <param name="text">text to show as toast.</param>
        /// <param name="duration">life time of toast.</param>
        private void ShowToast(string text, ToastDuration duration)
        {
            Popup popup_Toast = new Popup();
            popup_Toast.AllowsTransparency = true;                        
            var border = new Border
            {
                Background = Brushes.SkyBlue,
                BorderBrush = Brushes.Black,
                BorderThickness = new System.Windows.Thickness(1),               
            };
            var t = new TextBlock()
            {
                Text = text,
                Background = Brushes.LightYellow,
                Padding = new System.Windows.Thickness(24, 16, 24, 16),
                Foreground = Brushes.Blue
            };
            border.Child = t;
            border.Margin = new System.Windows.Thickness(20, 20, 20, 20);
            border.Effect = new DropShadowEffect
            {
                Opacity = 0.5
            };
            popup_Toast.Child = border;
            // Centred over this control; the margin leaves room for the drop shadow inside the
            // transparent popup.
            popup_Toast.PlacementTarget = this;
            popup_Toast.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            popup_Toast.IsOpen = true;

            WinForms.Timer toastTimer = new WinForms.Timer();
            // Declared as null first so the lambda can refer to itself and unsubscribe. The timer
            // therefore fires once: it is disabled, disposed and the popup is closed.
            EventHandler toastTimer_Tick = null;
            toastTimer_Tick = (a, b) =>
            {
                toastTimer.Tick -= toastTimer_Tick;
                toastTimer.Enabled = false;
                toastTimer.Dispose();
                popup_Toast.IsOpen = false;
            };
            // Short shows the toast for 2000 ms, and any other duration for 4000 ms. A WinForms
            // timer ticks on the UI thread, so closing the popup there is allowed.
            toastTimer.Interval = duration == ToastDuration.Short ? 2000 : 4000;
            toastTimer.Tick += toastTimer_Tick;
            toastTimer.Enabled = true;
        }
    }
}
