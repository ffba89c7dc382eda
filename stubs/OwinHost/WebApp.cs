// Stand-in for Microsoft.Owin.Hosting.WebApp and Microsoft.Owin.Host.HttpListener (not served by NuGet):
// serves an OWIN pipeline over System.Net.HttpListener, one OWIN environment per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            return new ListenerHost(url, builder.Build());
        }
    }

    internal class ListenerHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly OwinMiddleware _pipeline;

        public ListenerHost(string url, OwinMiddleware pipeline)
        {
            _pipeline = pipeline;
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public void Dispose() => _listener.Close();

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception) { return; } // The listener was closed.
            Task.Run(() => Process(context));
        }

        private async Task Process(HttpListenerContext listenerContext)
        {
            var request = listenerContext.Request;
            var response = listenerContext.Response;
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in request.Headers.AllKeys)
                requestHeaders[key] = request.Headers.GetValues(key);
            var body = new ResponseStream(response);
            // owin.RequestPathBase is always empty here, so a request under a url with a path
            // keeps that path in owin.RequestPath. Katana's HttpListener host puts the prefix's
            // path into the base. Also, owin.CallCancelled is never signalled here, unlike
            // Katana's, which is cancelled when the client disconnects.
            var env = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "owin.Version", "1.0" },
                { "owin.CallCancelled", CancellationToken.None },
                { "owin.RequestMethod", request.HttpMethod },
                { "owin.RequestScheme", request.Url.Scheme },
                { "owin.RequestProtocol", "HTTP/" + request.ProtocolVersion },
                { "owin.RequestPathBase", "" },
                { "owin.RequestPath", Uri.UnescapeDataString(request.Url.AbsolutePath) },
                { "owin.RequestQueryString", request.Url.Query.TrimStart('?') },
                { "owin.RequestHeaders", requestHeaders },
                { "owin.RequestBody", request.InputStream },
                { "owin.ResponseHeaders", body.Headers },
                { "owin.ResponseBody", body },
                { "owin.ResponseStatusCode", 200 },
                { "server.RemoteIpAddress", request.RemoteEndPoint.Address.ToString() },
                { "server.RemotePort", request.RemoteEndPoint.Port.ToString() },
                { "server.LocalIpAddress", request.LocalEndPoint.Address.ToString() },
                { "server.LocalPort", request.LocalEndPoint.Port.ToString() },
                { "server.IsLocal", request.IsLocal },
                { "server.OnSendingHeaders", new Action<Action<object>, object>(body.OnSendingHeaders) },
            };
            body.Environment = env;
            try
            {
                await _pipeline.Invoke(new OwinContext(env));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                if (!body.HeadersSent)
                    env["owin.ResponseStatusCode"] = 500;
            }
            finally
            {
                try { body.Complete(); response.Close(); } catch (Exception) { /* The client went away. */ }
            }
        }
    }

    /// <summary>
    /// The response body: the status and headers of the OWIN environment are sent before the first byte.
    /// </summary>
    internal class ResponseStream : Stream
    {
        private readonly HttpListenerResponse _response;
        private readonly List<Tuple<Action<object>, object>> _onSendingHeaders = new List<Tuple<Action<object>, object>>();

        public ResponseStream(HttpListenerResponse response) { _response = response; }

        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, object> Environment { get; set; }
        public bool HeadersSent { get; private set; }

        public void OnSendingHeaders(Action<object> callback, object state) => _onSendingHeaders.Add(Tuple.Create(callback, state));

        private void SendHeaders(bool empty)
        {
            if (HeadersSent) return;
            HeadersSent = true;
            for (int i = _onSendingHeaders.Count - 1; i >= 0; i--)
                _onSendingHeaders[i].Item1(_onSendingHeaders[i].Item2);
            _response.StatusCode = (int)Environment["owin.ResponseStatusCode"];
            if (Environment.TryGetValue("owin.ResponseReasonPhrase", out object reason) && reason != null)
                _response.StatusDescription = (string)reason;
            bool hasLength = false;
            foreach (var header in Headers)
            {
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    _response.ContentLength64 = long.Parse(header.Value[0]);
                    hasLength = true;
                }
                else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    _response.ContentType = header.Value[0];
                else if (!header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                    foreach (string value in header.Value)
                        _response.Headers.Add(header.Key, value);
            }
            if (empty && !hasLength)
                _response.ContentLength64 = 0;
            else if (!hasLength)
                _response.SendChunked = true;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0) return;
            SendHeaders(false);
            _response.OutputStream.Write(buffer, offset, count);
            _response.OutputStream.Flush();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer, offset, count);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Ends the response: a response that wrote nothing is sent with an empty body.
        /// </summary>
        public void Complete() => SendHeaders(true);

        public override void Flush()
        {
            if (HeadersSent) _response.OutputStream.Flush(); else SendHeaders(false);
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flush();
            return Task.FromResult(0);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
