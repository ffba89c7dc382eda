/*
 * Hosts the hardware station's Web API and SignalR endpoints in one self-hosted OWIN app at the
 * given URL. Start builds the pipeline in one pass: enums sent as strings, hub logging and
 * caller-culture modules, then IP blacklist and whitelist filters ahead of Web API and SignalR.
 * Stop disposes the host.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Owin;
using System;
using System.Web.Http;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public class HardwareStationWebApp
    {
        IDisposable _webApp;

        public void Start(string url, string blacklist, string whitelist, string language)
        {
            _webApp = WebApp.Start(url, app =>
            {
                var serializer = new JsonSerializer();
                serializer.Converters.Add(new StringEnumConverter());

                // Registering this serializer makes SignalR send enums as their names, so
                // DeviceTypes.EFT travels as "EFT" rather than a number.
                GlobalHost.DependencyResolver.Register(typeof(JsonSerializer), () => serializer);                
                GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = null; // Unlimited
                GlobalHost.HubPipeline.AddModule(new HubLogging());
                GlobalHost.HubPipeline.AddModule(new CallerCulturePipelineModule(language));

                var hubConfiguration = new HubConfiguration { EnableJavaScriptProxies = false, EnableDetailedErrors = true };

                var httpConfig = new HttpConfiguration();
                httpConfig.MapHttpAttributeRoutes();
                httpConfig.Routes.MapHttpRoute(
                    name: "HWSTAPI",
                    routeTemplate: "api/{controller}/{id}",
                    defaults: new { id = RouteParameter.Optional }
                );

                app.UseCors(CorsOptions.AllowAll);
                // Middleware runs in the order added, so a request must pass the blacklist and
                // then the whitelist before Web API or SignalR sees it.
                app.Use(typeof(IPBlackListMiddleware), blacklist);
                app.Use(typeof(IPWhiteListMiddleware), whitelist);
                app.UseWebApi(httpConfig);
                app.RunSignalR(hubConfiguration);

                Log.Instance.Debug("SignalR and WebAPI servers started on: " + url);
            });
        }

        public void Stop()
        {
            Log.Instance.Debug("SignalR and WebAPI server stopped.");

            // _webApp is set only by Start, so Start must have run before Stop.
            _webApp.Dispose();
        }
    }
}
