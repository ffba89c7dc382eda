/*
 * Wraps an OWIN self-host. Start builds a pipeline with CORS open to all origins, Web API with
 * both attribute routes and the api/{controller}/{id} route, and SignalR using a JSON serializer
 * that writes enums as strings. Stop disposes the host.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Owin;
using System;
using System.Web.Http;
using SignalRConfiguration = Microsoft.AspNet.SignalR.HubConfiguration;

namespace EvleTra {

    public class WebApp {

        /// <summary>
        /// Null until the first Start. Each Start replaces the reference.
        /// </summary>
        private IDisposable _webApp;

        public void Start(string url) {

            _webApp = Microsoft.Owin.Hosting.WebApp.Start(url, app => {

                // lets serve enums as string values (javascript camelCase)
                var serializer = new JsonSerializer();
                serializer.Converters.Add(new StringEnumConverter());
                // Registered on the process-wide GlobalHost, so it applies to every hub and is
                // registered again on each Start.
                GlobalHost.DependencyResolver.Register(typeof(JsonSerializer), () => serializer);
                // Null removes the size limit on incoming WebSocket messages.
                GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = null; // support file upload

                var signalRConfiguration = new SignalRConfiguration {
                    EnableJavaScriptProxies = false,
                    EnableDetailedErrors = true
                };

                // web api
                var httpConfiguration = new HttpConfiguration();
                httpConfiguration.MapHttpAttributeRoutes();
                httpConfiguration.Routes.MapHttpRoute(
                    "HWSTAPI",
                    "api/{controller}/{id}",
                    new { id = RouteParameter.Optional }
                );

                // CORS is added before Web API and SignalR so that it applies to both.
                app.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);
                app.UseWebApi(httpConfiguration);
                app.RunSignalR(signalRConfiguration);
            });
        }

        public void Stop() {
            _webApp?.Dispose();
        }
    }
}
