using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Janus.Debug;

namespace Janus.Comms
{
    /** 
    * \defgroup CommsInterfaces Comms classes
    * 
    * @{
    */
    #region CommsInterface for Communications Drivers
    /// <summary>
    /// Delegate to handle connection status changes.
    /// </summary>
    /// <param name="isConnected">Status of socket connection</param>
    public delegate void ConnectionStatusChangedEventHandler(bool isConnected);

    /// <summary>
    /// Delegate to handle data receive events
    /// </summary>
    /// <param name="data">Data received</param>
    public delegate void ReceivedFromNetworkEventHandler(byte[] data);

    /// <summary>
    /// Common Communications Driver Interface
    /// </summary>
    public interface CommsInterface: IDisposable
    {
        /// <summary>
        /// Initiates connection to the host
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnects from the host
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Whether the endpoint is connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Posts some data to the remote host
        /// </summary>
        void SendData(byte[] data);

        /// <summary>
        /// Provides a communication status change event
        /// </summary>
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        /// <summary>
        /// Provides a communication data receive event
        /// </summary>
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
    }

    /// <summary>
    /// Lets a message object be sent as well as raw bytes.
    /// </summary>
    internal interface ExtendedCommsInterface : CommsInterface 
    {
        void SendData(object msg);
    }

    /// <summary>
    /// Socket based communications driver
    /// </summary>
    internal interface SocketClient : CommsInterface
    {
        int Port { get; }
        string RemoteAddress { get; }
        string LocalAddress { get; }
        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
        event Socket.J_SocketRXEventHandler DataRX;
        event Socket.J_SocketTXEventHandler DataTX;
        void SendDataASync(byte[] theData);
        void ConnectTo(string host, int port, int bufferSize);
        void ConnectTo(string host, int port);
    }

    internal delegate void StringParamDelegate(SimplSharpString str);
    #endregion

    #region CommsInterface for HTTP

    public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
    /// <summary>
    /// statusCode and content come from the failed response, for the request that was sent.
    /// </summary>
    public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

    public interface HttpCommsInterface
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        void SendRequest(HTTPReq request, int timeout);
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromHTTPEventHandler onReceivedFromServer;
        event ErrorFromHTTPEventHandler onReceivedHttpError;
    }

    public interface HTTPResp
    {
        /// <summary>
        /// The request this response answers, so a handler can match the two.
        /// </summary>
        HTTPReq Request { get; }

        int StatusCode { get; }
        string StatusMessage { get; }
        Dictionary<string, string> Headers { get; }
        byte[] getBytes();
        string getBody();
    }

    /// <summary>
    /// Sink for debug text; HTTPSClient passes its Debug method.
    /// </summary>
    internal delegate void PrintDebug(string str);

    /// <summary>
    /// Wrapper around the Crestron HTTP/HTTPS clients
    /// </summary>
    internal interface ICrestronClient
    {
        string UserName { set; }
        string Password { set; }
        string UserAgent { set; }
        bool KeepAlive { set; }
        string Accept { set; }
        int Timeout { set; }
        bool TimeoutEnabled { set; }
        ICrestronClientRequest NewRequest();
        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }

    /// <summary>
    /// Wrapper around the Crestron HTTP/HTTPS client requests
    /// </summary>
    public interface ICrestronClientRequest
    {
        UrlParser Url { get; set; }
        string RequestType { set; }
        byte[] ContentBytes { set; }
        string ContentString { set; }
        string ContentType { set; }
        void SetHeaderValue(string key, string value);
    }

    /// <summary>
    /// Wrapper around the Crestron HTTP/HTTPS client responses
    /// </summary>
    public interface ICrestronClientResponse
    {
        int Code { get; }
        string FirstHeader { get; }
        byte[] ContentBytes { get; }
        string ContentString { get; }
        void GetHeaders(Dictionary<string, string> outHeaders);
    }
    #endregion
}
