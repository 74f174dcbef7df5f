using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    /// <summary>
    /// Handles a request received by the HTTP server
    /// </summary>
    public interface IServerRequestHandler
    {
        /// <summary>
        /// Called for each request to an HTTPServer set up with an IServerRequestHandler; the
        /// handler fills in and ends the response.
        /// </summary>
        void HandleResponse(OnHttpRequestArgs e);
    }
}
