// Stand-in for the processor's web-scripting server (namespace Crestron.SimplSharp.WebScripting):
// every registered path is served under /cws/ on CRESTRON_IP_ADDRESS:CRESTRON_WEB_PORT, and each
// request below it reaches the server's handler. Request.Path is the decoded path after /cws.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.WebScripting
{
    public interface IHttpCwsHandler
    {
        void ProcessRequest(HttpCwsContext context);
    }

    /// <summary>
    /// A request goes to the registered server with the longest matching path, so /api/x reaches
    /// /api rather than /, and only its HttpRequestHandler runs; the processor's server also
    /// dispatches through a Routes collection with route data, which this stub lacks.
    /// </summary>
    public class HttpCwsServer : IDisposable
    {
        static readonly Dictionary<string, HttpCwsServer> _servers = new Dictionary<string, HttpCwsServer>();
        static HttpListener _listener;

        public HttpCwsServer(string path)
        {
            Path = "/" + path.Trim('/');
        }

        public string Path { get; private set; }
        public IHttpCwsHandler HttpRequestHandler { get; set; }

        public bool Register()
        {
            lock (_servers)
            {
                if (_listener == null)
                    _listener = Listeners.Start(string.Format("http://{0}:{1}/cws/", StandInSettings.IpAddress, StandInSettings.WebPort), Dispatch);
                _servers[Path] = this;
            }
            return true;
        }

        public void Dispose()
        {
            lock (_servers)
                _servers.Remove(Path);
        }

        static void Dispatch(HttpListenerContext listenerContext)
        {
            string path = Uri.UnescapeDataString(listenerContext.Request.Url.AbsolutePath).Substring("/cws".Length);
            HttpCwsServer server;
            lock (_servers)
                server = _servers.Values.Where(s => path == s.Path || path.StartsWith(s.Path + "/"))
                                        .OrderByDescending(s => s.Path.Length).FirstOrDefault();
            var context = new HttpCwsContext(listenerContext, path);
            if (server == null || server.HttpRequestHandler == null)
            {
                context.Response.StatusCode = 404;
                context.Response.Write("Not Found", true);
                return;
            }
            server.HttpRequestHandler.ProcessRequest(context);
            context.Response.End();
        }
    }

    public class HttpCwsContext
    {
        internal HttpCwsContext(HttpListenerContext context, string path)
        {
            Request = new HttpCwsRequest(context.Request, path);
            Response = new HttpCwsResponse(context.Response);
        }

        public HttpCwsRequest Request { get; private set; }
        public HttpCwsResponse Response { get; private set; }
    }

    /// <summary>
    /// This stub exposes only the method, path, URL, length and body, while the processor's request
    /// also offers headers, the query string and cookies.
    /// </summary>
    public class HttpCwsRequest
    {
        readonly HttpListenerRequest _request;

        internal HttpCwsRequest(HttpListenerRequest request, string path)
        {
            _request = request;
            Path = path;
        }

        public string HttpMethod { get { return _request.HttpMethod; } }
        public string Path { get; private set; }
        public Uri Url { get { return _request.Url; } }
        public int ContentLength { get { return (int)_request.ContentLength64; } }
        public Stream InputStream { get { return _request.InputStream; } }
    }

    public class HttpCwsResponse
    {
        readonly HttpListenerResponse _response;
        readonly MemoryStream _body = new MemoryStream();
        bool _ended;

        internal HttpCwsResponse(HttpListenerResponse response)
        {
            _response = response;
            StatusCode = 200;
            Headers = new NameValueCollection();
        }

        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public NameValueCollection Headers { get; private set; }

        public void Write(string text, bool endResponse)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _body.Write(bytes, 0, bytes.Length);
            if (endResponse)
                End();
        }

        /// <summary>Writes a file of the processor's file system.</summary>
        public void WriteFile(string path, bool endResponse)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(StandInSettings.MapPath(path));
            _body.Write(bytes, 0, bytes.Length);
            if (endResponse)
                End();
        }

        public void Redirect(string url)
        {
            Headers["Location"] = url;
            End();
        }

        internal void End()
        {
            if (_ended)
                return;
            _ended = true;
            _response.StatusCode = StatusCode;
            foreach (string name in Headers)
            {
                if (name == "Content-Type")
                    ContentType = Headers[name];
                else
                    _response.AddHeader(name, Headers[name]);
            }
            if (ContentType != null)
                _response.ContentType = ContentType;
            _response.ContentLength64 = _body.Length;
            _response.OutputStream.Write(_body.ToArray(), 0, (int)_body.Length);
            _response.Close();
        }
    }
}
