/*
 * Hosts a small toolbar window that starts a local HTTP command listener on a free port, launches
 * a browser through AsyncWebDriver at a start page served by that listener, and then reparents
 * itself into the browser window as a two-button strip. Commands arrive from its own context menu
 * or from a popup menu built by CreateExtensionMenu and injected into the browser, whose picks
 * come back over HTTP and are run on the UI thread by HandleHttpCommand. Most project commands end
 * in StartProject, which asks the driver for the current page, picks or creates the project file,
 * reconciles its start URL with that page, and opens the editor in one shared WpfForm kept in
 * HostForm. The fields asyncDriver, port, extensionMenu and HostForm are shared by all handlers.
 * ToolbarForm_Load must run first so the port and dispatcher exist before the browser and the
 * injected menu use them.
 */
using MelvoVia.DataAccess;
using MelvoVia.DataModel.ApplicationSettings;
using MelvoVia.DataModel.Browser;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.HttpServer;
using MelvoVia.Utilities;
using MelvoVia.Wpf.Models;
using MelvoVia.Wpf.Views;
using log4net;
using Newtonsoft.Json;
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using MelvoVia.WebAccess;
using MelvoVia.WebAccess.Helper;

namespace MelvoVia.Wpf.Forms
{
    public partial class ToolbarForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until StartWebBrowser creates it, and set back to null when the form closes or the
        /// browser restarts; StartProject and RestartWebBrowser return early while it is null.
        /// </summary>
        private AsyncWebDriver asyncDriver = null;
        /// <summary>
        /// Window handle reported by the driver's start callback; IntPtr.Zero there means the
        /// browser failed to start and triggers the fallback path.
        /// </summary>
        private IntPtr browserWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Last browser geometry written to settings, so SaveBrowserSettings only writes when
        /// position or size changes; it starts as a default WindowSettings, so the first real
        /// geometry that differs from it is saved.
        /// </summary>
        private WindowSettings lastBrowserSettings = new WindowSettings();
        /// <summary>
        /// Chosen once in ToolbarForm_Load and reused for the dispatcher prefix, the start page URL
        /// and the ExtensionMenu.
        /// </summary>
        private int port;
        public ProgramOptions options;
        private ExtensionMenu extensionMenu;
        /// <summary>
        /// Local HTTP listener that receives start page and popup menu commands; replaced by
        /// StartHttpCommandDispatcher and stopped when the form closes.
        /// </summary>
        private HttpCommandDispatcher mCmdDispatcher;

        /// <summary>
        /// File dialog filters in the "description|pattern" form that OpenFileDialog.Filter
        /// expects.
        /// </summary>
        private static string ProjectFilter = "Scraping project|*.scr.xml";
        private static string DataFilter = "SQL Compact Database|*.sdf";

        private enum ProjectType
        {
            DefaultProject,
            NewProject,
            ExistingProject
        }

        public ToolbarForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: the dispatcher must listen before the browser is sent to the start page,
        /// and the start page handler is registered before navigation so the first request is
        /// served.
        /// </summary>
        private void ToolbarForm_Load(object sender, EventArgs e)
        {

            port = PortUtilities.FindFreePort();
            StartHttpCommandDispatcher(port);

            // The start page is regenerated on every request, so it always lists the current
            // recent projects; a missing file or any error yields an empty page and only a log
            // entry.
            mCmdDispatcher.SetHtmlResponse("startpage", () =>
            {
                string html = "";
                try
                {
                    var file = StartupPageGenerator.GetRecentProjectsPage(port);
                    if (File.Exists(file))
                    {
                        html = File.ReadAllText(file);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                return html;
            });

            // The browser is sent to the page served by this form's own dispatcher on the chosen
            // port.
            StartWebBrowser(string.Format("http://localhost:{0}/startpage", port));
            RefreshVersionInfo();
            CreateExtensionMenu();
        }

        /// <summary>
        /// Builds the menu that is serialized to JSON and injected into the browser page; each
        /// caption is paired with an action, and a chosen item comes back as an HTTP command that
        /// HandleHttpCommand passes to extensionMenu.Execute.
        /// </summary>
        public void CreateExtensionMenu()
        {
            var menu = new ExtensionMenu(port);

            menu.AddMenuItem("Start Data Toolbar", () =>
            {
                // Same call as the toolbar button: the default project file derived from the
                // current page URL, using that URL as the start URL, without overwriting.
                StartProject(null, true, false); 
            });
            menu.AddSeparator();
            menu.AddMenuItem("Open Project", () =>
            {
                OpenCustomProject();
            });

            menu.AddMenuItem("Open Project from the Current URL", () =>
            {
                OpenCustomProjectFromCurrentUrl();
            });

            // Reloads the dispatcher's start page, which rebuilds the recent projects list.
            menu.AddMenuItem("Recent Projects", () =>
            {
                // project selection page
                asyncDriver.Navigate(string.Format("http://localhost:{0}/startpage", port), null, null);
            });
            menu.AddSeparator();
            menu.AddMenuItem("View Melvovia Folder in File Explorer", () =>
            {
                ViewProductFolder();
            });
            menu.AddSeparator();

            menu.AddMenuItem("Restart Browser - Chrome", () =>
            {
                RestartWebBrowser(WebBrowserType.Chrome);
            });

            menu.AddMenuItem("Restart Browser - Firefox", () =>
            {
                RestartWebBrowser(WebBrowserType.Firefox);
            });

            menu.AddMenuItem("Delete Cookies (sign out)", () =>
            {
                DeleteCookies();
            });
            menu.AddMenuItem("Replicate Project", () =>
            {
                ReplicateProject();
            });

            menu.AddSeparator();
            menu.AddMenuItem("Enter License", () =>
            {
                OpenMelvoViaForm((form) => form.OpenViewAsync(new LicensingView()));
            });
            extensionMenu = menu;
        }

        /// <summary>
        /// Shows the installed version from the stored upgrade info if there is any, then starts a
        /// background refresh whose result only shows up on a later start.
        /// </summary>
        private void RefreshVersionInfo()
        {
            // refresh the latest version asynchronously
            // On the next program start the Upgrade Now button will appear
            var upgradeInfo = new VersionManagement().GetUpgradeInfo(); 
            if (upgradeInfo != null)
            {
                labelVersion.Text = upgradeInfo.CurrentVersion;
            }
            VersionManagement.RefreshLatestVersionInfoAsync();
        }

        /// <summary>
        /// Copies the page's window position and size into settings. Example: if the last save was
        /// (10, 20, 800x600) and the page reports the same values, nothing is written; moving it to
        /// (15, 20) causes one read-modify-save of the settings.
        /// </summary>
        private void SaveBrowserSettings(PageInfo pageInfo)
        {
            var windowSettings = new WindowSettings
            {
                X = pageInfo.Position.X,
                Y = pageInfo.Position.Y,
                Width = pageInfo.Size.Width,
                Height = pageInfo.Size.Height
            };
            if (lastBrowserSettings == null || lastBrowserSettings.X != windowSettings.X || lastBrowserSettings.Y != windowSettings.Y ||
                lastBrowserSettings.Width != windowSettings.Width || lastBrowserSettings.Height != windowSettings.Height)
            {
                var settings = AppSettingsAccess.Read();
                settings.BrowserSettings = windowSettings;
                AppSettingsAccess.Save(settings);
                lastBrowserSettings = windowSettings;
            }
        }


        /// <summary>
        /// The dispatcher is stopped first so no HTTP command can reach the form while the driver
        /// is being disposed.
        /// </summary>
        private void ToolbarForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            StopHttpCommandDispatcher();

            if (asyncDriver != null)
            {
                asyncDriver.Dispose();
                asyncDriver = null;
            }
        }

        /// <summary>
        /// Opens the context menu just below the main button, 4 pixels in from its left edge.
        /// </summary>
        private void buttonDropdown_Click(object sender, EventArgs e)
        {
            contextMenuStrip1.Show(buttonMelvoVia, new Point(4, buttonMelvoVia.Height));
        }

        /// <summary>
        /// The recent projects submenu is rebuilt each time the menu opens, so it reflects settings
        /// saved since the last opening.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            PopulateRecentProjectsMenu();
        }

        private void PopulateRecentProjectsMenu()
        {
            var settings = AppSettingsAccess.Read();

            // remove existing menu items
            var toRemove = new List<ToolStripItem>();
            // Items are copied to a list first because removing them while enumerating
            // DropDownItems would break the enumeration; each removed item is also disposed.
            foreach (var item in recentProjectsToolStripMenuItem.DropDownItems)
            {
                toRemove.Add((ToolStripItem)item);
            }
            toRemove.ForEach(item =>
            {
                recentProjectsToolStripMenuItem.DropDownItems.Remove(item);
                item.Dispose();
            });

            int number = 0;
            if (settings.RecentProjects != null)
            {
                // Takes the 10 most recently used entries and then skips files that no longer
                // exist, so fewer than 10 items may appear. Numbers count only the items shown: if
                // the second entry's file is missing, the third entry gets number 2.
                foreach (var recentProject in settings.RecentProjects.OrderByDescending((p) => p.LastUsed).Take(10))
                {
                    if (File.Exists(recentProject.ProjectFile))
                    {
                        number++;
                        // The click handler captures this iteration's recentProject and opens it
                        // with the project's own start URL, without overwriting.
                        recentProjectsToolStripMenuItem.DropDownItems.Add(CreateMenuText(number, recentProject), null, (s, a) =>
                        {
                            StartProject(recentProject.ProjectFile, false, false);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Produces captions such as "1 " followed by the project path shortened to 60 characters.
        /// </summary>
        private string CreateMenuText(int number, RecentProject recentProject)
        {
            return number.ToString() + " " + PathHelper.ShortenPath(recentProject.ProjectFile, 60);
        }

        /// <summary>
        /// fileName null means the default project for the current page URL; useCurrentUrl replaces
        /// the project's start URL with the current page, after a prompt if the hosts differ;
        /// overwrite deletes an existing file so a fresh project is started.
        /// </summary>
        public void StartProject(string fileName, bool useCurrentUrl, bool overwrite)
        {
            // Enabled doubles as a busy flag: it is false while a page info request from an
            // earlier call is still pending, so repeated clicks are ignored.
            if (asyncDriver == null || !this.Enabled)
            {
                // the driver has not been started or is in wait mode
                return;
            }

            try
            {
                this.Enabled = false;
                // Page info arrives in a callback; the form is re-enabled there before anything
                // else, so the busy state also clears when no usable URL comes back.
                asyncDriver.GetPageInfo((state) =>
                {
                    var pageInfo = state as PageInfo;
                    this.Enabled = true;
                    if (pageInfo != null && !string.IsNullOrEmpty(pageInfo.Url))
                    {
                        SaveBrowserSettings(pageInfo);
                        // set project file
                        if (fileName == null)
                        {
                            fileName = ProjectAccess.GetDefaultProjectFilename(pageInfo.Url);
                        }
                        // Deleting the file first means ProjectAccess.Read cannot load the old
                        // file's contents.
                        if (File.Exists(fileName) && overwrite)
                        {
                            File.Delete(fileName);
                            // project edit view will reload settings form Project object
                        }
                        log.Debug("Starting project " + fileName);
                        log.Debug("Current url " + pageInfo.Url);

                        var project = ProjectAccess.Read(fileName);
                        // A project without a start URL, such as a new one, simply adopts the
                        // current page.
                        if (project.StartUrl == null)
                        {
                            project.StartUrl = pageInfo.Url;
                        }
                        else
                        {
                            // deal with conflict project has different host than current url
                            if ((project.Host != Project.GetHostNameFromUrl(pageInfo.Url)) && useCurrentUrl)
                            {
                                var answer = MessageBox.Show(this, "Project host does not match the current page! Do you want to change project domain?", "MelvoVia",
                                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                                switch (answer)
                                {
                                    case DialogResult.Yes:
                                        break;
                                    case DialogResult.Cancel:
                                        return;
                                    default:
                                        useCurrentUrl = false;
                                        break;
                                }
                            }
                            // Even after the user answers No, an empty start URL is still filled
                            // from the current page.
                            if (useCurrentUrl || string.IsNullOrEmpty(project.StartUrl))
                            {
                                project.StartUrl = pageInfo.Url;
                            }
                        }
                        var context = new ProjectContext()
                        {
                            Project = project,
                            ProjectFile = fileName
                        };
                        // The editor receives the same driver, so it works on the page that is
                        // open in the attached browser.
                        TemplateEditorView templateEditorView = new TemplateEditorView(context, asyncDriver);
                        OpenMelvoViaForm((form) => form.OpenViewAsync(templateEditorView));
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The single WPF host window; null whenever no host is open, which OpenMelvoViaForm uses
        /// to decide between reusing and creating one.
        /// </summary>
        public WpfForm HostForm { get; set; }

        /// <summary>
        /// Runs callBack against the host window, creating it on first use. The callback is queued
        /// with BeginInvoke so it runs after the current handler returns and the host has been
        /// shown or activated.
        /// </summary>
        private void OpenMelvoViaForm(Action<WpfForm> callBack)
        {
            if (HostForm != null)
            {
                HostForm.Activate();
                this.BeginInvoke(new Action(() =>
                {
                    if (callBack != null)
                    {
                        callBack(HostForm);
                    }
                }));
                return;
            }

            // The host is shown owned by this form, and the FormClosed subscription clears
            // HostForm when the user closes it.
            HostForm = new WpfForm();
            HostForm.Show(this);       
            HostForm.FormClosed += HostForm_FormClosed;

            this.BeginInvoke(new Action(() =>
            {
                if (callBack != null)
                {
                    try
                    {
                        callBack(HostForm);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        HostForm.Close();
                    }
                }
            }));
        }

        /// <summary>
        /// Unsubscribes and clears HostForm so the next OpenMelvoViaForm creates a new host, then
        /// records the browser geometry in case it changed while the host was open.
        /// </summary>
        private void HostForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (HostForm != null)
            {
                HostForm.FormClosed -= HostForm_FormClosed;
            }
            HostForm = null;

            if (asyncDriver != null)
            {
                asyncDriver.GetPageInfo((state) =>
                {
                    var pageInfo = state as PageInfo;
                    if (pageInfo != null && !string.IsNullOrEmpty(pageInfo.Url))
                    {
                        SaveBrowserSettings(pageInfo);
                    }
                });
            }
        }

        /// <summary>
        /// Replaces any running driver with a new one for the browser type saved in settings and
        /// navigates to url after start. A failed start switches the saved browser type and closes
        /// the form.
        /// </summary>
        private void StartWebBrowser(string url)
        {
            if (asyncDriver != null)
            {
                // The callbacks are detached before disposing so the old driver can no longer
                // reach asyncDriver_UnmanagedExit or asyncDriver_WebDriverError, both of which can
                // close this form.
                asyncDriver.ExceptionThrown = null;
                asyncDriver.UnmanagedExit = null;
                asyncDriver.Dispose();
                asyncDriver = null;
            }

            try
            {
                var settings = AppSettingsAccess.Read();
                // The current UI SynchronizationContext is passed to the driver together with the
                // callbacks below.
                asyncDriver = new AsyncWebDriver(SynchronizationContext.Current);

                asyncDriver.ExceptionThrown = new SendOrPostCallback(asyncDriver_WebDriverError);
                asyncDriver.UnmanagedExit = new SendOrPostCallback(asyncDriver_UnmanagedExit);

                // The saved window geometry is passed so the browser reopens where
                // SaveBrowserSettings last recorded it.
                asyncDriver.Start(settings.WebBrowserType, settings.BrowserSettings, (startState) =>
                {
                    // Guards against the driver having been disposed and cleared before the start
                    // callback ran.
                    if (asyncDriver != null)
                    {
                        browserWindowHandle = (IntPtr)startState;
                        if (browserWindowHandle != IntPtr.Zero)
                        {
                            AttachToolbarFormToBrowser();
                            // start page
                            if (extensionMenu != null)
                            {
                                var menuJson = JsonConvert.SerializeObject(extensionMenu);
                                asyncDriver.PerformAction((driver) =>
                                {
                                    if (url.Contains("localhost"))
                                    {
                                        // This is a workaround for capturing tapped notification
                                        // Navigation to another domain resets init script
                                        driver.Navigate().GoToUrl("https://www.google.com/");
                                    }
                                    driver.Navigate().GoToUrl(url);
                                    // The popup menu is only injected for Chrome and Firefox
                                    // drivers.
                                    if (settings.WebBrowserType == WebBrowserType.Chrome ||
                                        settings.WebBrowserType == WebBrowserType.Firefox)
                                    {
                                        driver.InitPopupMenu(menuJson);
                                    }
                                }, null);
                            }
                        } else
                        {
                            // try a different browser
                            var currentBrowserType = settings.WebBrowserType;
                            // Toggles the saved choice, Chrome to Firefox and any other type to
                            // Chrome, and saves it so the next program start tries the other
                            // browser.
                            settings.WebBrowserType = settings.WebBrowserType == WebBrowserType.Chrome ? WebBrowserType.Firefox : WebBrowserType.Chrome;
                            AppSettingsAccess.Save(settings);
                            MessageBox.Show(this, "The MelvoVia failed to start " + currentBrowserType +". \n\n" +
                                "Update Chrome with Help/About menu options. Restart to download and update the chromedriver.exe to match your browser version" + 
                                "\n Press Ok to quit.", 
                                "MelvoVia",
                                MessageBoxButtons.OK, 
                                MessageBoxIcon.Hand);
                            TopMost = false;
                            Close();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Chrome can time out (10 seconds) while loading initial page
                // Close the form and try restarting later
                Close();
            }
        }

        /// <summary>
        /// Restarts in the chosen browser on the page currently open; nothing happens when no
        /// driver exists or the page reports no URL. StartWebBrowser disposes the old driver before
        /// starting the new one.
        /// </summary>
        private void RestartWebBrowser(WebBrowserType newWebBrowser)
        {
            if (asyncDriver == null)
                return;

            asyncDriver.GetPageInfo((state) =>
            {
                var pageInfo = state as PageInfo;
                if (pageInfo != null && !string.IsNullOrEmpty(pageInfo.Url))
                {
                    // restart browser with the same urls
                    // OK to restart Firefox but Chrome must restart AsyncWebDriver, otherwise
                    // the new driver instance will take over the first active page
                    var settings = AppSettingsAccess.Read();
                    settings.WebBrowserType = newWebBrowser;
                    AppSettingsAccess.Save(settings);
                    StartWebBrowser(pageInfo.Url);
                }
            });
        }

        /// <summary>
        /// Called when the browser process ends on its own: closes the WPF host and then this form.
        /// </summary>
        private void asyncDriver_UnmanagedExit(object state)
        {
            // close WPF host form
            if (HostForm != null)
            {
                HostForm.Close();
            }

            if (!this.IsDisposed)
            {
                // detach window first, otherwise window.Close() hangs
                NativeMethods.SetParent(this.Handle, IntPtr.Zero);
                Close();
            }
            // driver does not need to be disposed as process has exited
        }

        /// <summary>
        /// A WebDriverException wrapping a WebException is treated as a lost driver connection and
        /// closes the form after the message; any other error is only shown.
        /// </summary>
        private void asyncDriver_WebDriverError(object state)
        {
            var ex = state as Exception;
            if (ex is WebDriverException && ex.InnerException != null && ex.InnerException is WebException)
            {
                MessageBox.Show("The error requires program restart. \n" + ex.Message, "MelvoVia",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
            else
            {
                MessageBox.Show(ex.Message, "MelvoVia",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Turns the splash window into the button strip: the title panel is hidden and the button
        /// panel shown.
        /// </summary>
        private void AttachToolbarFormToBrowser()
        {
            // strip the form to just the toolbar button and attach it to the browser window
            ShowInTaskbar = false;
            splitContainer.Panel1Collapsed = true;
            splitContainer.Panel2Collapsed = false;
            TopMost = false;
            // no caption bar froms appear unless the form is deactivated i.e. user interaction
            NativeMethods.SetParent(this.Handle, browserWindowHandle);
            Location = new Point(5, 5);
            // 97 by 21 pixels is wide enough for the 74-pixel main button plus the 20-pixel
            // dropdown placed at x 74.
            Size = new Size(97, 21); // width, height
            this.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        /// <summary>
        /// The main button opens the default project for the current page, using the current URL.
        /// </summary>
        private void buttonMelvoVia_Click(object sender, EventArgs e)
        {
            StartProject(null, true, false);
        }

        private void NewDefaultProject(object sender, EventArgs e)
        {
            // always overwrite existing default projects
            StartProject(null, true, true);
        }

        /// <summary>
        /// CheckFileExists and CheckPathExists are off so the user can type a name for a file that
        /// does not exist yet; an existing file with that name is deleted by StartProject because
        /// overwrite is true.
        /// </summary>
        private void NewCustomProject(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = ProjectFilter;
            dialog.CheckFileExists = false;
            dialog.CheckPathExists = false;
            dialog.Title = "Create new web scraping project";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                StartProject(dialog.FileName, true, true); // overwrite
            }
        }

        /// <summary>
        /// Opens the current page's default project but keeps the project's own start URL unless it
        /// is empty.
        /// </summary>
        private void OpenDefaultProject(object sender, EventArgs e)
        {
            StartProject(null, false, false);
        }
        
        private void OpenCustomProject(object sender, EventArgs e)
        {
            OpenCustomProject();
        }
        /// <summary>
        /// The chosen file must exist; its saved start URL is kept unless it is empty.
        /// </summary>
        private void OpenCustomProject()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = ProjectFilter;
            dialog.CheckFileExists = true;
            dialog.Title = "Open web scraping project";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                StartProject(dialog.FileName, false, false);
            }
        }

        private void OpenDefaultProjectFromCurrentUrl(object sender, EventArgs e)
        {
            StartProject(null, true, false);
        }

        private void OpenCustomProjectFromCurrentUrl(object sender, EventArgs e)
        {
            OpenCustomProjectFromCurrentUrl();
        }

        /// <summary>
        /// Like OpenCustomProject, but the project's start URL is replaced by the current page,
        /// with the host mismatch prompt in StartProject.
        /// </summary>
        private void OpenCustomProjectFromCurrentUrl()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = ProjectFilter;
            dialog.CheckFileExists = true;
            dialog.Title = "Open web scraping project";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                StartProject(dialog.FileName, true, false);
            }
        }

        private void UseChromeBrowser(object sender, EventArgs e)
        {
            RestartWebBrowser(WebBrowserType.Chrome);
        }

        private void UseFirefoxBrowser(object sender, EventArgs e)
        {
            RestartWebBrowser(WebBrowserType.Firefox);
        }

        /// <summary>
        /// Lets the user pick a collected data file, starting in the product data folder, and shows
        /// it in a ShowDataView inside the host window.
        /// </summary>
        private void viewCollectedMelvoViaStripMenuItem_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = DataFilter;
            dialog.CheckFileExists = true;
            dialog.Title = "Open file with collected data";
            dialog.InitialDirectory = Locations.AppDataProductFolder;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                OpenMelvoViaForm((form) => form.OpenViewAsync(new ShowDataView(dialog.FileName)));
            }
        }

        private void deleteCookiesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeleteCookies();
        }

        /// <summary>
        /// Runs on the driver: Selenium's DeleteAllCookies clears the cookies of the current page's
        /// domain, and the refresh reloads the page without them.
        /// </summary>
        private void DeleteCookies()
        {
            asyncDriver.PerformAction((driver) =>
            {
                if (driver != null)
                {
                    driver.Manage().Cookies.DeleteAllCookies();
                    driver.Navigate().Refresh();
                }
            }, null);
        }

        private void viewProductFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ViewProductFolder();
        }

        /// <summary>
        /// Hands the product folder path to Process.Start as the file name; any failure is shown in
        /// a message box captioned with the host window's title when one is open.
        /// </summary>
        private void ViewProductFolder()
        {

            try
            {
                var process = new Process 
                    { 
                        StartInfo = 
                        {
                            FileName = Locations.AppDataProductFolder,
                            CreateNoWindow = true
                        }
                    };
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, HostForm != null ? HostForm.Text : Text);
            }
        }

        private void enterLicenseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenMelvoViaForm((form) => form.OpenViewAsync(new LicensingView()));
        }

        private void toolStripMenuItemCopyProject_Click(object sender, EventArgs e)
        {
            ReplicateProject();
        }
        /// <summary>
        /// The source project must exist; it is opened in a ProjectCopyToolView inside the host
        /// window.
        /// </summary>
        private void ReplicateProject()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = ProjectFilter;
            dialog.CheckFileExists = true;
            dialog.Title = "Select source project";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                OpenMelvoViaForm((form) => form.OpenViewAsync(new ProjectCopyToolView(dialog.FileName)));
            }
        }

        /// <summary>
        /// Port 0 is rejected and leaves the dispatcher unset. Any earlier dispatcher is stopped
        /// before a new one is created.
        /// </summary>
        private void StartHttpCommandDispatcher(int port)
        {
            if (port == 0)
            {
                log.Error("Invalid port number");
                return;
            }
            if (mCmdDispatcher != null)
            {
                mCmdDispatcher.Stop();
            }
            mCmdDispatcher = new HttpCommandDispatcher((parameters) =>
            {
                // Each request is queued to the form's UI thread with BeginInvoke because the
                // handlers touch controls and the driver; exceptions are logged and never reach
                // the dispatcher.
                this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        HandleHttpCommand(parameters);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }));
            });
            // Listens on the same localhost prefix that the start page URL uses.
            mCmdDispatcher.Start(string.Format("http://localhost:{0}/", port));
        }

        private void HandleHttpCommand(NameValueCollection parameters)
        {
            var command = parameters["command"];
            if (command == "openproject")
            {
                var file = parameters["parameter"];
                if (file != null)
                {
                    StartProject(new Uri(file).LocalPath, false, false);
                }
            }
            else if (extensionMenu != null)
            {
                extensionMenu.Execute(command);
            }
        }

        /// <summary>
        /// Safe to call when the dispatcher was never started, since it may be unset after a port 0
        /// failure.
        /// </summary>
        private void StopHttpCommandDispatcher()
        {
            if (mCmdDispatcher != null)
            {
                mCmdDispatcher.Stop();
            }
        }


    }
}
