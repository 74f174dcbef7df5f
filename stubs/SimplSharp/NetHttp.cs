// Stand-in for the processor's HTTP server (namespace Crestron.SimplSharp.Net.Http): a real HTTP
// listener on this machine at the port the code sets, handing each request to its handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net.Http
{
    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs e);

    public class HttpServer
    {
        HttpListener _listener;

        public int Port { get; set; }
        public event OnHttpRequestHandler OnHttpRequest;

        public void Open()
        {
            _listener = Listeners.Start(string.Format("http://{0}:{1}/", StandInSettings.IpAddress, Port), context =>
            {
                var args = new OnHttpRequestArgs(context.Request);
                var handler = OnHttpRequest;
                if (handler != null)
                    handler(this, args);
                context.Response.StatusCode = args.Response.Code;
                if (args.Response.ContentType != null)
                    context.Response.ContentType = args.Response.ContentType;
                byte[] body = Encoding.UTF8.GetBytes(args.Response.ContentString ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
        }

        public void Close()
        {
            if (_listener != null)
                _listener.Close();
            _listener = null;
        }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public OnHttpRequestArgs(HttpListenerRequest request)
        {
            // Only the path and the body are copied, while the processor's request also carries
            // the headers and the query string, which handlers cannot read in this stub.
            Request = new HttpServerRequest { Path = request.Url.AbsolutePath, ContentString = new StreamReader(request.InputStream).ReadToEnd() };
            Response = new HttpServerResponse { Code = 200 };
        }

        public HttpServerRequest Request { get; private set; }
        public HttpServerResponse Response { get; private set; }
    }

    public class HttpServerRequest
    {
        public string Path { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpServerResponse
    {
        public int Code { get; set; }
        public string ContentString { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Parameters of a URL query ("a=1&amp;b=2"); a missing name gives null.
    /// </summary>
    public class QueryString
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public QueryString(string query)
        {
            foreach (string pair in (query ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                _values[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
        }

        public string this[string name]
        {
            get { string value; return _values.TryGetValue(name, out value) ? value : null; }
        }
    }

    /// <summary>A URL held by an HTTP client request.</summary>
    public class UrlParser
    {
        /// <summary>
        /// This stub only keeps the text, while the processor's UrlParser also splits the URL into
        /// parts such as host, port and path.
        /// </summary>
        public UrlParser(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    /// <summary>Runs an HttpListener on a prefix and hands each request to a callback.</summary>
    public static class Listeners
    {
        public static HttpListener Start(string prefix, Action<HttpListenerContext> onRequest)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            onRequest(context);
                        }
                        catch (Exception ex)
                        {
                            CrestronConsole.PrintLine("HTTP handler failed: " + ex);
                            try
                            {
                                context.Response.StatusCode = 500;
                                context.Response.Close();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    });
                }
            });
            return listener;
        }
    }
}
