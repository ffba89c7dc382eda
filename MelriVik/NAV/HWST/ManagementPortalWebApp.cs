/*
 * Serves the management portal's static files from the WebClient folder, relative to the process's
 * current directory. It runs its own OWIN host behind the same IP blacklist and whitelist filters,
 * and Start must run before Stop.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.StaticFiles;
using Owin;

namespace MelriVik.NAV.HWST
{
    public class ManagementPortalWebApp
    {
        IDisposable _webApp;

        public void Start(string url, string blacklist, string whitelist, string language)
        {
            _webApp = WebApp.Start(url, app =>
            {
                var opt = new FileServerOptions
                {
                    FileSystem = new PhysicalFileSystem("WebClient/."),
                };
                // GlobalHost is process-wide, so this module joins the same hub pipeline the
                // hardware station app configures, even though this host maps no SignalR route.
                GlobalHost.HubPipeline.AddModule(new CallerCulturePipelineModule(language));

                app.Use(typeof(IPBlackListMiddleware), blacklist);
                app.Use(typeof(IPWhiteListMiddleware), whitelist);
                app.UseFileServer(opt);

                Log.Instance.Debug("Static file servers started on " + url);
            });
        }

        public void Stop()
        {
            Log.Instance.Debug("Static file servers stopped");

            _webApp.Dispose();
        }
    }
}
