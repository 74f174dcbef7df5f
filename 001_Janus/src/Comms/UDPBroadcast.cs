using System.Linq;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;
namespace Janus.Comms {
    /// <summary>
    /// represents an UDP broadcast server capable of receiving and sending data to anywhere on the network.
    /// It doesn't contain self managed reconnect functionality.
    /// </summary>
    sealed class UDPBroadcast : Socket {
        #region "Properties"

        /// <summary>
        /// Only the server status is consulted, so a socket created by ConnectTo but never enabled
        /// still reads as not connected.
        /// </summary>
        public bool IsConnected => _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
        public int Port => _client == null ? 0 : _client.PortNumber;
        /// <summary>
        /// IPv4 address of the receipt point. This is NOT the target IP for broadcast!
        /// </summary>
        public string RemoteAddress => _client == null ? "0.0.0.0" : _client.AddressToAcceptConnectionFrom;
        /// <summary>
        /// Reports the sender of the most recent datagram, so it changes with every peer that sends
        /// and is not an address of this host.
        /// </summary>
        public string LocalAddress => _client == null ? "0.0.0.0" : _client.IPAddressLastMessageReceivedFrom;
        #endregion
        #region "Constructors"
        public UDPBroadcast() : base() {
        }
        #endregion
        #region "Public Methods"
        /// <summary>
        /// Disconnect runs first so the disabled status is raised before the client is disposed; a
        /// second call still raises DISCONNECTED again.
        /// </summary>
        public void Dispose() {
            Disconnect();
            if (_client != null)
                _client.Dispose();
        }
        #endregion
        #region "Interface Implementation"
        /// <summary>
        /// Each call releases any previous UDPServer and creates a new one, and CONNECTED is
        /// raised straight away because UDP has no handshake to wait for.
        /// </summary>
        public override void ConnectTo(string host, int port, int bufferSize) {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            if (_client != null)
                _client.Dispose();
            _client = new UDPServer(host, port, bufferSize);
            _client.EnableUDPServer();
            // The receive callback rearms itself after each datagram, so this single call starts a
            // continuous receive loop.
            _client.ReceiveDataAsync(_onCrestronSocketReceive);
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }
        public override void ConnectTo(string host, int port) {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }
        /// <summary>
        /// DISCONNECTED is raised even when no client exists, so listeners may see it without a
        /// preceding CONNECTED.
        /// </summary>
        public override void Disconnect() {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
            if (_client != null)
                _client.DisableUDPServer();
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        /// <summary>
        /// Requires a prior ConnectTo, since _client is dereferenced without a null check; on
        /// failure TX is still raised, with a count of 0.
        /// </summary>
        public override void SendData(byte[] theData) {
            int bytesSent = 0;
            var ret = _client.SendData(theData, theData.Length);
            if (ret == SocketErrorCodes.SOCKET_OK) {
                bytesSent = theData.Length;
            }
            else {
                DBG.e("UDP Error: " + ret);
            }
            DBG.d("Synchronous sent " + bytesSent + " bytes");
            Raise_TX(this, bytesSent);
        }
        /// <summary>
        /// Both OK and OPERATION_PENDING count as accepted; in that case TX is raised later by
        /// _onCrestronSocketSend with the real byte count.
        /// </summary>
        public override void SendDataASync(byte[] theData) {
            bool completed = true;
            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");

            var ret = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            if (ret != SocketErrorCodes.SOCKET_OK &&
                ret != SocketErrorCodes.SOCKET_OPERATION_PENDING) {
                completed = false;
                DBG.w("Asynchronous send failed " + ret);
            }
            if (!completed) {
                DBG.w("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }


        #endregion 
        #region "Private Methods"

        /// <summary>
        /// A count of zero or below ends the receive loop, because ReceiveDataAsync is only rearmed
        /// inside the positive branch.
        /// </summary>
        private void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived) {
            // If negative or zero bytes received, no data was received.
            if (numberOfBytesReceived > 0) {
                // Make a copy of the array elements based on the given number of bytes received.
                byte[] bytes = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                Raise_RX(this, bytes);
                // Relaunch the data receive event to continually wait for incoming data.
                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent) {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        #endregion
        #region "Overrides"
        public override string ToString() {
            if (IsConnected) {
                return LocalAddress + " is connected to "
                    + RemoteAddress + ":" + Port;
            }
            return "Not Connected";
        }
        #endregion
        #region "Instance Variables"
        private UDPServer _client;
        #endregion
        #region "Static"
        /// <summary>
        /// The logger is tagged with the UDP type name rather than this class, so log lines from
        /// this class appear under that name.
        /// </summary>
        static readonly Debug.Debug DBG = new Debug.Debug(typeof(UDP).FullName);
        #endregion
    }
}
