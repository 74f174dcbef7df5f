using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Sets up a very simple HTTP server to listen for input, it is up to the calling function to then handle the request.<br>
    /// </br>Example handler
    /// <code>
    /// 
    /// void MyOtherWonderfulWaker(OnHttpRequestArgs e)
    /// {
    /// if ( e.Request.Path == "/testWake") 
    /// { 
    ///		CrestronConsole.PrintLine("TESTING WAKE");
    /// 	e.Request.ContentString = "done";
    /// 	e.Request.Response.Code = 200;
    /// }
    /// else
    /// 	e.Request.Response.Code = 204;
    /// 
    /// e.Request.ContentString += "<br /> requesttype " + e.Request.RequestType;
    /// foreach (var header in e.Request.Header) e.Request.ContentString += "<br /> header['" + header.Name + "'] = '" + header.Value + "'";
    /// e.Request.ContentString += "<br /> request " + e.Request.Url.Url;
    /// e.Request.ContentString += "<br /> content " + e.Request.ContentString;
    /// 
    /// e.Response.ContentString = e.Request.ContentString;
    /// e.Response.ContentType = "text/html";
    /// 
    /// e.Response.ContentLength = e.Response.ContentString.Length;
    /// e.Response.End();
    /// }
    /// 
    /// 
    /// public class ControlSystem
    /// {
    /// HTTPServer foo;
    /// 
    /// public ControlSystem()
    ///  {
    ///  }
    /// 
    /// public override void InitializeSystem()
    /// {
    /// foo = new HTTPServer();
    ///	foo.Initialise(11235, MyOtherWonderfulWaker);
    /// }
    /// </code>
    /// Setup to text we can receive:
    /// curl -v localhost:11235/testWake
    /// or go to http://localhost:11235/testWake
    /// 
    /// </summary>
    public class HTTPServer
    {
        /// <summary>
        /// Wraps the Crestron HttpServer; each Initialise overload sets the port, adds a handler
        /// and opens the listener.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(HTTPServer).FullName);

        IServerRequestHandler _requestHandler;

        HttpServer _server;
        public HTTPServer()
        {
            _server = new HttpServer();
        }

        /// <summary>
        /// Initialise the HTTP server
        /// </summary>
        /// <param name="portNum">Port number for the HTTP listener</param>
        /// <param name="handler">Function to handle the incoming request</param>
        public void Initialise(int portNum, OnHttpRequestHandler handler)
        {
            _server.Port = portNum;
            // Calling Initialise twice adds a second handler, so both would run for every request.
            _server.OnHttpRequest += handler;
            _server.Open();
        }
        
        private void OnLocalRequestHandler(object sender, OnHttpRequestArgs e)
        {
            // Only the IServerRequestHandler overload subscribes this method, so _requestHandler
            // is set whenever it runs.
            _requestHandler.HandleResponse(e);
        }

        /// <summary>
        /// Initialise the HTTP server
        /// </summary>
        /// <param name="portNum">Port number for the HTTP listener</param>
        /// <param name="handler">class member of type IServerRequestHandler to handle the incoming request</param>
        public void Initialise(int portNum, IServerRequestHandler handler)
        {
            _server.Port = portNum;
            _requestHandler = handler;
            // Subscribes the local method, which forwards to the stored handler; only the latest
            // handler is used, but each call subscribes again.
            _server.OnHttpRequest += OnLocalRequestHandler;
            _server.Open();
        }

        /// <summary>
        /// Stops the HTTP server from listening for requests
        /// </summary>
        public void StopListener()
        {
            // The request handlers stay subscribed after Close.
            _server.Close();
        }
    }

    /** @} */
}
