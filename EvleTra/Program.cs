/*
 * Starts the tray printing app as a single instance, guarded by a named mutex. Command-line
 * arguments are applied in order to the shared context: notification modes, host=<url> and
 * confpath=<folder>. An unrecognized or valueless argument shows a message and exits before the
 * server starts. Otherwise the web server is started and the context runs the message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EvleTra {
    internal static class Program {
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {

            // The using block encloses Application.Run, so the mutex stays held for the whole life
            // of the app.
            using (Mutex mutex = new Mutex(false, "EvleTraSingletonMutext.Singleton")) {

                // A zero timeout returns at once. False means another process holds the mutex.
                if (!mutex.WaitOne(0, false)) {
                    // another application instance is still running
                    // show an error message and exit
                    MessageBox.Show("This program is already running on another process. Please close it before opening again.", "Process Occupied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The context is created before the arguments are parsed so the setters can act on
                // it.
                var context = PrintingApplicationContext.Instance;
                if(args != null && args.Length > 0) {

                    foreach(string arg in args) {
                        // Keywords match case-insensitively, e.g. "Notify=Errors" selects
                        // NotifyErrors.
                        switch(arg.ToLower()) {
                            case "notifynone":
                            case "notify=none":
                                context.SetNotification(NotificationOptions.NotifyNone);
                                break;

                            case "notifyall":
                            case "notify=all":
                                context.SetNotification(NotificationOptions.NotifyAll);
                                break;

                            case "notifyerror":
                            case "notify=error":
                            case "notifyerrors":
                            case "notify=errors":
                                context.SetNotification(NotificationOptions.NotifyErrors);
                                break;

                            default:
                                int i = arg.IndexOf("=");
                                if (arg.ToLower().StartsWith("host")) {
                                    context.SetServerHost(arg.Substring(i + 1));
                                }
                                else if (arg.ToLower().StartsWith("confpath")) {
                                    context.SetConfigPath(arg.Substring(i + 1));
                                }
                                else {
                                    MessageBox.Show($"Argument [{arg}] not recognized. Application will not run.", "Invalid Argument", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    return;
                                }

                                // The value is applied before this check, but a failing argument
                                // exits before StartServer. Example: "host" alone has i=-1,
                                // applies "host", then exits here.
                                if(i < 0 || arg.Substring(i + 1).Length < 1) {
                                    MessageBox.Show("Arguments [host] and [confpath] must have equal sign (=) followed by a string value. Application will not run.");
                                    return;
                                }
                                break;
                        }
                    }
                }

                // A failed start does not end the app. The tray keeps running with the status
                // label set to Stop.
                context.StartServer();
                Application.Run(context);
            }
        }
    }
}
