/*
 * Gives every view model a set of delegate hooks for UI work: running code on the UI thread,
 * opening and closing views, message boxes, file dialogs, toasts, processes, the clipboard and the
 * topmost state. The constructor fills each hook with a harmless default, so a view model can run
 * with no view attached. A hosting view replaces them with real implementations. OnAttached and
 * OnDetached are empty hooks that subclasses can override.
 */
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Utilities;
using MelvoVia.Wpf.Helpers;
using MelvoVia.Wpf.Views;
using System;
using System.Windows;

namespace MelvoVia.Wpf.ViewModels
{
    public class BaseViewModel : NotificationObject,IDisposable
    {
        public Action<Action> UIAction { get; set; }
        public Action CloseView { get; set; }
        public Action<BaseControl, bool> OpenView { get; set; }

        public virtual void OnAttached()
        {

        }

        public virtual void OnDetached()
        {

        }

        public BaseViewModel()
        {
            // By default the action runs at once on the calling thread, with no dispatching, so
            // code that assumes UI-thread marshalling only gets it after a view installs its own
            // hook.
            this.UIAction = uiAction =>
            {
                uiAction();
            };

            this.CloseView = () =>
            {
                // ignore
            };

            this.OpenView = (vw, closeCurrentView) =>
            {
                // ignore
            };

            // With no view, a message box "answers" with the caller's default result, and both
            // file dialogs report false, meaning no file was chosen, so callers take their cancel
            // path.
            this.ShowMessageBox = (messageBoxText, button, defaultResult) =>
            {
                // ignore
                return defaultResult;
            };

            this.ShowSaveFileDialog = (filter, fileName, onFileChosen) =>
            {
                // ignore
                return false;
            };

            this.ShowOpenFileDialog = (filter, fileName, onFileChosen) =>
            {
                // ignore
                return false;
            };

            this.StartFileProcess = fileName =>
            {
                // ignore
            };

            this.ClipboardSetText = text =>
            {
                // ignore
            };

            this.StartProcess = (fileName, args) =>
            {
                // ignore
            };

            this.ShowToast = (message, duration) =>
            {
                // ignore
            };

            this.SetTopMostWindow = topMost =>
            {
                // ignore
            };

            // With no view, the window counts as not topmost, and SetTopMostWindow above has no
            // effect.
            this.GetTopMostWindow = () =>
            {
                // ignore
                return false;
            };
        }

        public Func<string, MessageBoxButton, MessageBoxResult, MessageBoxResult> ShowMessageBox;

        public Func<string, string, Action<string>, bool> ShowSaveFileDialog;

        public Func<string, string, Action<string>, bool> ShowOpenFileDialog;

        public Func<bool> GetTopMostWindow;

        public Action<bool> SetTopMostWindow;

        public Action<string, ToastDuration> ShowToast;

        public Action<string> StartFileProcess;

        public Action<string, string> StartProcess;

        public Action<string> ClipboardSetText;

        public virtual void Dispose()
        {
        }
    }
}
