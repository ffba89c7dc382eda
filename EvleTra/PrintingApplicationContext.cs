/*
 * Runs the app as a tray icon and holds the one shared context for printing and hosting. Program
 * sets the notification mode, host URL and config path on the singleton, then calls StartServer
 * and runs the message loop. Hubs reach PrintRaw through Instance. Notification mode and URL are
 * static fields, and ShowNotification reads the mode to decide which balloons appear. Menu
 * handlers change the config path, change the host and restart the server, print a test page, or
 * exit.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EvleTra.Properties;
using MelriVik.NAV.Opos.Objects;

namespace EvleTra {
    // The NotificationOptions let the user decide
    // how notified they want to be as part of the notification settings at the taskbar
    public enum NotificationOptions {
        NotifyAll = 0,
        NotifyNone = 1,
        /// <summary>
        /// Shows only balloons raised with error set, as filtered in ShowNotification.
        /// </summary>
        NotifyErrors = 2
    }

    public class PrintingApplicationContext : ApplicationContext {

        /// <summary>
        /// Singleton Lock
        /// </summary>
        private static readonly object SingletonLock = new object();
        /// <summary>
        /// Owns the context menu. Every balloon is shown through this icon.
        /// </summary>
        private readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// Its Checked state is also the toggle state that OnShowNotifications reads.
        /// </summary>
        private readonly MenuItem _showNotifications;
        /// <summary>
        /// A disabled item used only as a status label, rewritten by StartServer.
        /// </summary>
        private readonly MenuItem _serverStatus;

        /// <summary>
        /// Its ConfigFilePath is kept in step with _configFilePath by the constructor and
        /// SetConfigPath.
        /// </summary>
        private readonly Printing _printing = new Printing();
        private readonly WebApp _webApp = new WebApp();

        /// <summary>
        /// Default setting to show everything
        /// </summary>
        private static NotificationOptions _notifySetting = NotificationOptions.NotifyAll;

        /// <summary>
        /// Listens on port 8092 for any host name until the host argument or the Server Host Url
        /// menu replaces it before a start or restart.
        /// </summary>
        private static string _url = "http://*:8092";
        /// <summary>
        /// Printing.GetValidPrinter searches this folder for OPOS_PRINTER settings files.
        /// </summary>
        private static string _configFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                                "\\MelriVik\\BrateNo\\devices";

        /// <summary>
        /// Instance - Prcintin Application Singleton
        /// </summary>
        private static PrintingApplicationContext _instance = null;
        /// <summary>
        /// The first access creates the context, which makes the tray icon visible.
        /// </summary>
        public static PrintingApplicationContext Instance {
            get {
                return GetInstance();
            }
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns></returns>
        private static PrintingApplicationContext GetInstance() {
            // The outer check skips the lock once an instance exists. The inner check stops two
            // threads that race the first call from both constructing one.
            if (_instance == null) {
                lock (SingletonLock) {
                    if (_instance == null) {
                        _instance = new PrintingApplicationContext();
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Contructor
        /// </summary>
        private PrintingApplicationContext() {

            // Starts checked to match the initial NotifyAll mode.
            _showNotifications = new MenuItem("Show Notifications", OnShowNotifications) { Checked = true };

            var configPath = new MenuItem("Config Path", OnConfigPath);
            var host = new MenuItem("Server Host Url", OnHost);

            // TEST PAGE
            var test = new MenuItem("Print Test PDF", OnPrintTest);

            _serverStatus = new MenuItem("Server Status: Starting...") {
                Enabled = false
            };

            var exit = new MenuItem("Exit", OnExit);

            _notifyIcon = new NotifyIcon {
                Text = "BrateNo Printing App",
                Icon = Resources.melrivik,
                ContextMenu = new ContextMenu(new[] {
                    _showNotifications,
                    configPath,
                    host,
                    test,
                    new MenuItem("-"),
                    _serverStatus,
                    new MenuItem("-"),
                    exit
                }),
                Visible = true
            };

            // Without this, resolving printer ids through settings files would have no folder to
            // search.
            _printing.ConfigFilePath = _configFilePath;
        }

        /// <summary>
        /// Only NotifyErrors changes the menu text, and any mode other than NotifyAll clears the
        /// check mark.
        /// </summary>
        public void SetNotification(NotificationOptions option) {
            _notifySetting = option;

            if(_notifySetting == NotificationOptions.NotifyErrors) {
                _showNotifications.Text = "Show Notifications (only errors)";
            }

            if(_notifySetting != NotificationOptions.NotifyAll) {
                _showNotifications.Checked = false;
            }
        }

        /// <summary>
        /// Takes effect only at the next StartServer or RestartServer.
        /// </summary>
        public void SetServerHost(string url) {
            _url = url;
        }

        public void SetConfigPath(string path) {
            _configFilePath = path;
            _printing.ConfigFilePath = path;
        }

        public bool RestartServer() {
            return StartServer(true);
        }

        /// <summary>
        /// On failure, a balloon is shown, the host is stopped, the status label reads Stop, and
        /// false is returned instead of throwing.
        /// </summary>
        public bool StartServer(bool stopFirst = false) {

            try {

                // needs to stop first
                _serverStatus.Text = "Server Status: Starting...";
                if (stopFirst) {
                    // Disposing the previous host releases its listener before binding again.
                    _webApp.Stop();
                }

                // start the server if stopped
                _webApp.Start(_url);

                _serverStatus.Text = "Server Status: Running";

                return true;
            }
            catch (Exception exception) {
                ShowNotification("Starting Server Failed", exception.InnerException != null ? exception.InnerException.Message : exception.Message, true);

                // Stop returns without effect when no host was ever started.
                _webApp.Stop();

                _serverStatus.Text = "Server Status: Stop";

                return false;
            }
        }

        /// <summary>
        /// Print a test page
        /// </summary>
        /// <param name="printerName"></param>
        public void PrintTest(string printerName) {
            try {
                if (string.IsNullOrEmpty(printerName)) {
                    throw new Exception("Printer name missing");
                }

                // The relative name resolves against the process's current working directory.
                _printing.Print(printerName, "PDFTestPrintPage.pdf");
                ShowNotification("Printing...", "We are printing a test page for you", false);
            }
            catch (System.Drawing.Printing.InvalidPrinterException) {
                ShowNotification("Invalid Printer", $"The selected printer [{printerName}] is invalid. Is the printer name correct?", true);
                // Rethrown so the caller also sees the failure.
                throw;
            }
            catch (Exception ex) {
                ShowNotification("Print Test Error", ex.Message, true);
                throw;
            }
        }

        public void PrintStream(string printerName, MemoryStream stream) {
            _printing.PrintStream(printerName, stream);
        }

        public PrinterResponse PrintRaw(PrinterRequest request) {
            try {
                // PrintRequest may fall back to DeviceID, so the invalid-printer message below
                // names DeviceID.
                var response = _printing.PrintRequest(request);
                ShowNotification("Printing...", "We are printing a document for you", false);
                return response;
            }
            catch (System.Drawing.Printing.InvalidPrinterException) {
                ShowNotification("Invalid Printer", $"The selected printer [{request.DeviceID}] is invalid. Is the printer name correct?", true);
                throw;
            }
            catch (Exception ex) {
                ShowNotification("Error", ex.Message, true);
                throw;
            }
        }

        #region Event Handlers

        private void ShowNotification(string title, string text, bool error) {
            // Example: under NotifyErrors, a balloon with error false is hidden. Under NotifyNone,
            // nothing shows. Error balloons stay 4000 ms and others 2000 ms.
            if((error && _notifySetting == NotificationOptions.NotifyErrors) || _notifySetting == NotificationOptions.NotifyAll) {
                _notifyIcon.ShowBalloonTip(error ? 4000 : 2000, title, text, error ? ToolTipIcon.Error : ToolTipIcon.Info);
            }
        }

        private void OnShowNotifications(object sender, EventArgs e) {
            // Reads Checked before flipping it: checked goes to NotifyNone, unchecked goes to
            // NotifyAll. From NotifyErrors, where the item is unchecked, a click therefore gives
            // NotifyAll and resets the text.
            _notifySetting = _showNotifications.Checked ? NotificationOptions.NotifyNone : NotificationOptions.NotifyAll;
            _showNotifications.Text = "Show Notifications";
            _showNotifications.Checked = !_showNotifications.Checked;
        }

        private void OnConfigPath(object sender, EventArgs e) {
            using (var dialog = new FolderBrowserDialog()) {
                // Opens the browser at the current folder.
                dialog.SelectedPath = _configFilePath;
                dialog.ShowNewFolderButton = false;

                if (dialog.ShowDialog() != DialogResult.OK) {
                    return;
                }

                // set config path
                SetConfigPath(dialog.SelectedPath);
                ShowNotification("New Config Path Selected", _configFilePath, false);
            }
        }

        private void OnHost(object sender, EventArgs e) {
            // Prompt is seeded with the current URL, and its Url is read only after OK.
            using (var prompt = new Prompt(_url, "Choose Server Host Url")) {

                if (prompt.ShowDialog() != DialogResult.OK) {
                    return;
                }

                SetServerHost(prompt.Url);
                // StartServer already reports failures, so only success is announced here.
                if (RestartServer()) {
                    ShowNotification("Restarting Server", "Restarting server. New host url is: " + _url, false);
                }
            }
        }

        private void OnPrintTest(object sender, EventArgs e) {
            try {
                // The dialog lists the installed Windows printers.
                using (var select = new PrinterSelect(_printing.GetPrinters())) {
                    if (select.ShowDialog() == DialogResult.OK) {
                        ShowNotification("Printing...", "We are printing a test page for you", false);
                        PrintTest(select.SelectedPrinter);
                    }
                }
            }
            catch (Exception ex) {
                // Also receives the exceptions that PrintTest rethrows.
                ShowNotification("Error", ex.Message, true);
            }
        }

        private void OnExit(object sender, EventArgs e) {

            // Setting the notification's Visibility to false
            _notifyIcon.Visible = false;
            // Hiding the icon first keeps it from lingering in the tray after exit. Stopping the
            // host releases its listener.
            _webApp.Stop();
            Application.Exit();
        }

        #endregion
    }
}
