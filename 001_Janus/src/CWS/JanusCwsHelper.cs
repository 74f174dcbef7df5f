using System.Collections.Generic;
using Crestron.SimplSharp.WebScripting;

namespace Janus.CWS
{
    /// <summary>
    /// An object answering web requests under its route of the processor's web-scripting server.
    /// </summary>
    public interface IJanusCws
    {
        string CwsRoute { get; }
        void HandleCwsContext(HttpCwsContext context);
    }

    /// <summary>
    /// Registers IJanusCws objects on the web-scripting server.
    /// </summary>
    public class JanusCwsHelper
    {
        public static readonly JanusCwsHelper Get = new JanusCwsHelper();

        readonly Dictionary<string, HttpCwsServer> _servers = new Dictionary<string, HttpCwsServer>();

        /// <summary>
        /// Serves every request under the object's route through its HandleCwsContext and returns the
        /// path used; a route that is taken already gets a number added.
        /// </summary>
        public string RegisterCws(IJanusCws cws)
        {
            lock (_servers)
            {
                string path = cws.CwsRoute;
                for (int n = 2; _servers.ContainsKey(path); n++)
                    path = cws.CwsRoute + n;

                var server = new HttpCwsServer(path) { HttpRequestHandler = new Handler(cws) };
                server.Register();
                _servers[path] = server;
                return path;
            }
        }

        class Handler : IHttpCwsHandler
        {
            readonly IJanusCws _cws;

            public Handler(IJanusCws cws)
            {
                _cws = cws;
            }

            public void ProcessRequest(HttpCwsContext context)
            {
                _cws.HandleCwsContext(context);
            }
        }
    }
}
