using System;
using Crestron.SimplSharp.CrestronSockets;
using System.Linq;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using Janus;
namespace Janus.Comms {

    /// <summary>
    /// For Crestron PLUS based projects - a socket client with the same interface used for IP over RS232
    /// comms.
    /// </summary>
    sealed class TCPSocketClient : Socket , SocketClient, CommsInterface, IDisposable {

        /// <summary>
        /// The logger is built per instance so that each socket's messages can be told apart.
        /// </summary>
        public TCPSocketClient() {
            DBG = new Debug.Debug(this, true);
        }

        #region "Interface Implementation"


        /// <summary>
        /// Only stores the endpoint; no socket exists until Connect or ConnectTo runs.
        /// </summary>
        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        /// <summary>
        /// At SigPlus creation of socket we dont have a host or port to connect to so we rely on 
        /// calling the enture ConnectTo(), we subscribe to onReceivedFromNetwork(), preventing us
        /// using onConnectionStatusChanged(), unless they are also subscribed in code.
        /// If NOT using Signature this can be ignored.
        /// </summary>
        public void Connect() {
            
            // If _client is null after initialise(), Connect() won't work, but,
            // if there is a cable, we expect to SocketConnect() eventually...
            if(_client == null) {
                // The first call builds the client from the values stored by Initialise; later
                // calls reuse that client, so a changed host or port is ignored until it is
                // disposed.
                ConnectTo(_host, _port, _bufferSize);
                return;
            }

            // The completion callback is empty because state changes arrive through
            // SocketStatusChange instead.
            _client.ConnectToServerAsync((t) => { });
            
        }


        /// <summary>
        /// An existing client keeps the host and port it was created with; the arguments passed
        /// here are only logged in that case.
        /// </summary>
        public override void ConnectTo(string host, int port, int bufferSize) {
            DBG.d("TCP Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            if (_client == null) {
                _client = new TCPClient(host, port, bufferSize);
                DBG.v(" TCP Connect to: " + host + ":" + port + " created new client " + Janus.Debug.Debug.ObjectID(_client));

                _client.SocketStatusChange += _onCrestronSocketChange;
                // Disconnecting before connecting makes the call idempotent, so repeated ConnectTo
                // restarts the attempt rather than failing on a busy socket.
                _client.DisconnectFromServer();
                _client.ConnectToServerAsync((t) => { });
            } else {
                DBG.v(" TCP Connect to: " + host + ":" + port + " using existing client " + Janus.Debug.Debug.ObjectID(_client));
                _client.DisconnectFromServer();
                _client.ConnectToServerAsync((t) => { } );
                
            }
            
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }
        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

            bool reportedDisconnect = false;
            // Only a client that is not already in NO_CONNECT is disconnected, so the DISCONNECTED
            // status is raised at most once per real connection.
            if (_client != null && _client.ClientStatus != SocketStatus.SOCKET_STATUS_NO_CONNECT){
                DBG.v("Disconnecting from client for " + RemoteAddress + ":" + Port);
                _client.DisconnectFromServer();
                reportedDisconnect = true;
            }
                
            if(reportedDisconnect)
                _setStatus(J_SocketStatus.DISCONNECTED);
        }

        
        /// <summary>
        /// Requires a connected client, since _client is dereferenced without a null check; a
        /// failed send is reported as TX of 0 bytes.
        /// </summary>
        public override void SendData(byte[] theData) {
            int bytesSent = 0;
            DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
            var ret = _client.SendData(theData, theData.Length);
            if (ret == SocketErrorCodes.SOCKET_OK) {
                bytesSent = theData.Length;
            }
            DBG.d("Synchronous sent " + bytesSent + " bytes");
            Raise_TX(this, bytesSent);
        }

        /// <summary>
        /// Both OK and OPERATION_PENDING count as accepted; TX is then raised by
        /// _onCrestronSocketSend with the real byte count.
        /// </summary>
        public override void SendDataASync(byte[] theData) {
            bool completed = true;
            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
            var ret = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            if (ret != SocketErrorCodes.SOCKET_OK &&
                ret != SocketErrorCodes.SOCKET_OPERATION_PENDING) {
                completed = false;
            }
            if (!completed) {
                DBG.d("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }
        #endregion
        #region "Private Methods"

        void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus) {
            DBG.d(" _onCrestronSocketChange() - " + clientSocketStatus + " client: " + Janus.Debug.Debug.ObjectID(_client));

            // Every status other than CONNECTED or WAITING, including errors and link loss,
            // collapses to DISCONNECTED.
            J_SocketStatus status;
            switch(clientSocketStatus) {
            case SocketStatus.SOCKET_STATUS_CONNECTED :
                status = J_SocketStatus.CONNECTED;
                break;
            case SocketStatus.SOCKET_STATUS_WAITING :
                status = J_SocketStatus.CONNECTING;
                break;
            default :
                status = J_SocketStatus.DISCONNECTED;
                break;
            }
            
            _setStatus(status);
            
            // Receiving starts only after a connection is made, and each new connection starts a
            // fresh receive loop.
            if(J_SocketStatus.CONNECTED == status) {
                _client.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }
        
        void _onCrestronSocketReceive(TCPClient myTCPClient, int numberOfBytesReceived) {
            // If Zero or negative bytes received, no data was received.
            DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);
            if (numberOfBytesReceived > 0) {
                // Make a copy of the array elements based on the given number of bytes received.
                byte[] bytes = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                
                // Handler exceptions are caught so that one faulty subscriber cannot stop the
                // receive loop from being rearmed.
                try
                {
                    Raise_RX(this, bytes);
                    if(onReceivedFromNetwork != null) {
                        onReceivedFromNetwork(bytes);
                    }
                }
                catch (Exception ex)
                {
                    Debug.Debug.LogException(ex);
                    DBG.e("Raise ex: " + ex);
                }
                
                // Relaunch the data receive event to continually wait for incoming data.
                myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent) {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        /// <summary>
        /// Duplicate statuses are dropped, so subscribers see only transitions between distinct
        /// states.
        /// </summary>
        private void _setStatus(J_SocketStatus status){
            if (_lastStatus == status) {
                DBG.v("Ignoring already reported connection status: " + status);
                return;
            }
            DBG.d("Socket connection status changed from " + _lastStatus + " to " + status);
            _lastStatus = status;
            
            Raise_SocketStatusChange(this, status);
            
            // The bool event reports only connected or disconnected, so the intermediate
            // CONNECTING state is never raised on it.
            if(onConnectionStatusChanged != null && status != J_SocketStatus.CONNECTING)
                    onConnectionStatusChanged(status == J_SocketStatus.CONNECTED);
        }

        #endregion
        #region "Interface CommsInterface

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        
        public void Dispose()
        {
            Disconnect();
            DBG.v(ToString() + ".Dispose, _client: " + _client + "#" + (_client == null ? "null" : _client.GetHashCode().ToString("X8")));
            if (_client != null) {
                _client.SocketStatusChange -= _onCrestronSocketChange;
                _client.Dispose();
            }
        }
        
        public bool IsConnected => _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
        public int Port => _client == null ? 0 : _client.PortNumber;
        /// <summary>
        /// IPv4 address of the endpoint we are connecting to.
        /// </summary>
        public string RemoteAddress => _client == null ? "0.0.0.0" : _client.AddressClientConnectedTo;
        /// <summary>
        /// IPv4 address of the last connected initiating device, i.e us!
        /// The client cannot detect the connecting host!
        /// </summary>
        public string LocalAddress => "1.2.3.4";
        #endregion
        #region "Overrides"
        public override string ToString()
        {
            string hash = base.ToString()+"#"+GetHashCode().ToString("X8");
            if(IsConnected) {
                return hash + ": "+LocalAddress+" is connected to "
                    + RemoteAddress + ":" + Port;
            }
            return hash +": "+"Not Connected";
        }
        #endregion
        #region "Instance Variables"
        private TCPClient _client;
        private String _host;
        private Int32 _port;
        private Int32 _bufferSize;
        private J_SocketStatus _lastStatus;
        private readonly Debug.Debug DBG;
        #endregion
    }
}
