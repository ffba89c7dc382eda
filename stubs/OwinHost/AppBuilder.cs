// Stand-in for Owin.IAppBuilder (the Owin package, not served by NuGet). It declares the members that the
// programs call as instance members, so that they bind here and not to the extension methods of the real
// SignalR.Core and Microsoft.Owin, which need the strong-named Owin.dll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
        IAppBuilder UseCors(CorsOptions options);
        IAppBuilder UseWebApi(HttpConfiguration configuration);
        IAppBuilder UseFileServer(FileServerOptions options);
        void RunSignalR(HubConfiguration configuration);
    }

    /// <summary>
    /// Keeps the middleware in the order it is added and chains it into one OwinMiddleware pipeline.
    /// </summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _middleware = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var type = (Type)middleware;
            _middleware.Add(next => (OwinMiddleware)Activator.CreateInstance(type, new object[] { next }.Concat(args).ToArray()));
            return this;
        }

        public IAppBuilder UseCors(CorsOptions options) => Use(typeof(CorsMiddleware), options);

        public IAppBuilder UseWebApi(HttpConfiguration configuration) => Use(typeof(WebApiMiddleware), configuration);

        public IAppBuilder UseFileServer(FileServerOptions options) => Use(typeof(StaticFileMiddleware), options);

        public void RunSignalR(HubConfiguration configuration) => Use(typeof(SignalRMiddleware), configuration);

        public OwinMiddleware Build()
        {
            OwinMiddleware pipeline = new NotFoundMiddleware();
            for (int i = _middleware.Count - 1; i >= 0; i--)
                pipeline = _middleware[i](pipeline);
            return pipeline;
        }

        private class NotFoundMiddleware : OwinMiddleware
        {
            public NotFoundMiddleware() : base(null) { }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            }
        }
    }
}
