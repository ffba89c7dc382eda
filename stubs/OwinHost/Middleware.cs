// Stand-in for the OWIN middleware of Microsoft.Owin.Cors, Microsoft.Owin.StaticFiles, Microsoft.Owin.FileSystems,
// Microsoft.AspNet.WebApi.Owin and the SignalR app-builder hook, none of which NuGet serves with what they need.
// Web API requests go to the real System.Web.Http.HttpServer, SignalR requests to the real HubDispatcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }
}

namespace Microsoft.Owin.FileSystems
{
    /// <summary>
    /// A folder of files; a relative root is taken from where the program runs.
    /// </summary>
    public class PhysicalFileSystem
    {
        public PhysicalFileSystem(string root)
        {
            Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root));
        }

        public string Root { get; }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public class FileServerOptions
    {
        public PhysicalFileSystem FileSystem { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// Answers cross-origin requests from any origin, with any method and header (CorsOptions.AllowAll).
    /// </summary>
    internal class CorsMiddleware : OwinMiddleware
    {
        public CorsMiddleware(OwinMiddleware next, Cors.CorsOptions options) : base(next) { }

        public override Task Invoke(IOwinContext context)
        {
            string origin = context.Request.Headers.Get("Origin");
            if (string.IsNullOrEmpty(origin))
                return Next.Invoke(context);

            context.Response.Headers.Set("Access-Control-Allow-Origin", origin);
            context.Response.Headers.Set("Access-Control-Allow-Credentials", "true");
            string method = context.Request.Headers.Get("Access-Control-Request-Method");
            if (context.Request.Method != "OPTIONS" || string.IsNullOrEmpty(method))
                return Next.Invoke(context);

            context.Response.Headers.Set("Access-Control-Allow-Methods", method);
            string headers = context.Request.Headers.Get("Access-Control-Request-Headers");
            if (!string.IsNullOrEmpty(headers))
                context.Response.Headers.Set("Access-Control-Allow-Headers", headers);
            context.Response.StatusCode = 200;
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Serves the files of a folder for GET and HEAD, with index.html for a folder.
    /// </summary>
    internal class StaticFileMiddleware : OwinMiddleware
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" },
        };
        private readonly string _root;

        public StaticFileMiddleware(OwinMiddleware next, FileServerOptions options) : base(next)
        {
            _root = options.FileSystem.Root;
        }

        public override async Task Invoke(IOwinContext context)
        {
            string path = Path.GetFullPath(Path.Combine(_root, context.Request.Path.Value.TrimStart('/')));
            if (Directory.Exists(path))
                path = Path.Combine(path, "index.html");
            bool isGet = context.Request.Method == "GET" || context.Request.Method == "HEAD";
            if (!isGet || !path.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(path))
            {
                await Next.Invoke(context);
                return;
            }

            ContentTypes.TryGetValue(Path.GetExtension(path), out string contentType);
            context.Response.ContentType = contentType ?? "application/octet-stream";
            byte[] content = File.ReadAllBytes(path);
            context.Response.ContentLength = content.Length;
            if (context.Request.Method == "GET")
                await context.Response.Body.WriteAsync(content, 0, content.Length);
        }
    }

    /// <summary>
    /// Hands the requests that a Web API route matches to the real HttpServer; the others go on down the pipeline.
    /// </summary>
    internal class WebApiMiddleware : OwinMiddleware
    {
        private readonly HttpConfiguration _configuration;
        private readonly HttpMessageInvoker _invoker;

        public WebApiMiddleware(OwinMiddleware next, HttpConfiguration configuration) : base(next)
        {
            _configuration = configuration;
            _configuration.Services.Replace(typeof(IAssembliesResolver), new LoadableAssembliesResolver());
            _invoker = new HttpMessageInvoker(new HttpServer(configuration));
        }

        /// <summary>
        /// Web API looks for controllers in the loaded assemblies whose references all load: SignalR.Core and
        /// Microsoft.Owin refer to Owin and Microsoft.Owin.Security, which are not here, and their types fail to load.
        /// </summary>
        private class LoadableAssembliesResolver : DefaultAssembliesResolver
        {
            public override ICollection<Assembly> GetAssemblies() => base.GetAssemblies().Where(ReferencesLoad).ToList();

            private static bool ReferencesLoad(Assembly assembly)
            {
                try
                {
                    foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                        Assembly.Load(reference);
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri)
            {
                Content = new StreamContent(context.Request.Body)
            };
            foreach (var header in context.Request.Headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            _configuration.EnsureInitialized();
            if (_configuration.Routes.GetRouteData(request) == null)
            {
                await Next.Invoke(context);
                return;
            }

            using (HttpResponseMessage response = await _invoker.SendAsync(request, context.Request.CallCancelled))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ReasonPhrase = response.ReasonPhrase;
                var headers = response.Headers.AsEnumerable();
                if (response.Content != null)
                    headers = headers.Concat(response.Content.Headers);
                foreach (var header in headers)
                    context.Response.Headers.SetValues(header.Key, header.Value.ToArray());
                if (response.Content != null)
                    await response.Content.CopyToAsync(context.Response.Body);
            }
        }
    }

    /// <summary>
    /// Hands every request that reaches it to the real SignalR hub dispatcher (hubs at the root of the app).
    /// </summary>
    internal class SignalRMiddleware : OwinMiddleware
    {
        private readonly HubConfiguration _configuration;

        public SignalRMiddleware(OwinMiddleware next, HubConfiguration configuration) : base(next)
        {
            _configuration = configuration;
            _configuration.Resolver.Register(typeof(IProtectedData), () => new DefaultProtectedData());
        }

        public override Task Invoke(IOwinContext context)
        {
            var dispatcher = new HubDispatcher(_configuration);
            dispatcher.Initialize(_configuration.Resolver);
            return dispatcher.ProcessRequest(context.Environment);
        }
    }
}
