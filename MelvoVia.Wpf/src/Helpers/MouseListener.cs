/*
 * Relays element clicks from a page driven by an AsyncWebDriver back to a handler supplied by the
 * caller. StartListener picks a free local port, asks the driver to add its listeners with that
 * port, and starts an HttpCommandDispatcher on the same port. Incoming requests whose first
 * parameter is "click" pass the unescaped "parameter" value to the handler. ListenerActive turns
 * true only when the driver reports the listeners added, and false when it reports them removed.
 * StopListener drops the handler and the dispatcher before asking the driver to remove the
 * listeners.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using MelvoVia.HttpServer;
using MelvoVia.WebAccess;
using MelvoVia.WebAccess.Helper;
using log4net;

namespace MelvoVia.Wpf.Helpers {

    public class MouseListener {

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private HttpCommandDispatcher mCmdDispatcher;
        private bool listenerActive;
        private Action<string> selectedElementHandler;

        public MouseListener(AsyncWebDriver driver) {
            Driver = driver;
        }

        public bool ListenerActive {
            get { return this.listenerActive; }
            set { this.listenerActive = value; }
        }

        public AsyncWebDriver Driver { get; set; }

        public void StartListener(Action<string> processSelectedElement) {
            StartListener(null, processSelectedElement);
        }

        public void StartListener(SendOrPostCallback completeMethod, Action<string> processSelectedElement) {
            // listenerActive is set only inside the driver callback, so a second start made before
            // the first completes still gets past this check.
            if (Driver == null || this.listenerActive) {
                return;
            }
            this.selectedElementHandler = processSelectedElement;
            var onListenersAdded = new SendOrPostCallback((s) => {
                listenerActive = true;
                if (completeMethod != null) {
                    // A new empty object is passed as state; only the call itself signals
                    // completion.
                    completeMethod(new object());
                }
            });
            var port = PortUtilities.FindFreePort();
            Driver.AddListeners(port, onListenersAdded);

            StartHttpCommandDispatcher(port);
        }

        public void HideSelection() {
            HideSelection(null);
        }

        public void HideSelection(SendOrPostCallback completeMethod) {
            if (Driver == null) {
                return;
            }

            var onHidden = new SendOrPostCallback((s) => {
                if (completeMethod != null) {
                    completeMethod(new object());
                }
            });
            Driver.HideSelection(onHidden);
        }

        public void StopListener() {
            StopListener(null);
        }

        public void StopListener(SendOrPostCallback completeMethod) {
            // The handler and dispatcher are dropped first, even when there is no driver, so
            // clicks stop being relayed from this point on.
            selectedElementHandler = null;
            StopHttpCommandDispatcher();
            if (Driver == null) {
                return;
            }
            if (!listenerActive) {
                // Nothing to remove, so the caller waiting to go on is told at once.
                if (completeMethod != null) {
                    completeMethod(new object());
                }
                return;
            }

            var onListenersRemoved = new SendOrPostCallback((s) => {
                listenerActive = false;
                if (completeMethod != null) {
                    completeMethod(new object());
                }
            });
            Driver.RemoveListeners(onListenersRemoved);
        }

        private void StartHttpCommandDispatcher(int port) {
            // A start that has not completed yet left its dispatcher running; the page now reports
            // to the new port only.
            StopHttpCommandDispatcher();
            // Zero is rejected as a port, so no dispatcher is started and clicks are not relayed.
            if (port == 0) {
                log.Error("Invalid port number");
                return;
            }
            this.mCmdDispatcher = new HttpCommandDispatcher((NameValueCollection parameters) => {
                try {
                    if (parameters.Count == 0) {
                        return;
                    }
                    // parameters[0] is the value of the first entry. Example: a request with
                    // "click" first and parameter "a%20b" calls the handler with "a b". Other
                    // commands are ignored, and so are clicks that arrive after StopListener has
                    // cleared the handler.
                    if ((parameters[0] == "click") && (selectedElementHandler != null)) {
                        selectedElementHandler(Uri.UnescapeDataString(parameters["parameter"]));
                    }
                } catch (Exception ex) {
                    // Exceptions, including any thrown by the handler, are logged and not rethrown
                    // into the dispatcher.
                    log.Error(ex);
                }
            });

            this.mCmdDispatcher.Start($"http://localhost:{port}/");
        }

        private void StopHttpCommandDispatcher() {
            if (this.mCmdDispatcher != null) {
                this.mCmdDispatcher.Stop();
            }
        }
    }
}
