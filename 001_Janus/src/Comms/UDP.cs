using System.Linq;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Wraps a Crestron UDPServer as a Socket; "connect" only enables the UDP server, since UDP has
    /// no real connection to open or wait on.
    /// </summary>
    internal sealed class UDP: Socket
    {
        static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(UDP).FullName);
        UDPServer _client;

        public UDP()
        {

        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Disconnect runs first so DisableUDPServer and the DISCONNECTED event happen before
            // the underlying server is disposed.
            Disconnect();

            if (_client != null)
                _client.Dispose();
        }

        /// <summary>
        /// Indicates whether the socket is connected to the host
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Before ConnectTo has run there is no UDPServer, so the socket reports as not
                // connected.
                return (_client == null) ? false : _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
            }
        }

        public int Port
        {
            get
            {
                return (_client == null)? 0 : _client.PortNumber;
            }
        }

        public string RemoteAddress
        {
            get
            {
                // Reports the address the server accepts packets from, which is the host given to
                // ConnectTo.
                return (_client == null) ? "0.0.0.0" : _client.AddressToAcceptConnectionFrom;
            }
        }

        public string LocalAddress
        {
            get
            {
                // Reports the sender of the last received packet, not an address on this machine.
                return (_client == null) ? "0.0.0.0" : _client.IPAddressLastMessageReceivedFrom;

            }
        }
        void SetLocalEndPoint()
        {

        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // A UDPServer from an earlier call is released before the new one is made.
            if (_client != null)
                _client.Dispose();
            _client = new UDPServer(host, port, bufferSize);
            _client.EnableUDPServer();
            // Receive is armed once here and re-armed after each packet in
            // _onCrestronSocketReceive.
            _client.ReceiveDataAsync(_onCrestronSocketReceive);
            // CONNECTED is raised as soon as the server is enabled, because UDP gives no handshake
            // to wait for.
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }

        /// <summary>
        /// Connect to endpoint
        /// </summary>
        /// <param name="host">Remote host IP address</param>
        /// <param name="port">Remote host port</param>
        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
            // Disconnect may run before any ConnectTo, so the server is null-checked; DISCONNECTED
            // is still raised either way.
            if (_client != null)
                _client.DisableUDPServer();
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);

        }

        /// <summary>
        /// Send data synchronously
        /// </summary>
        /// <param name="theData">Data to send</param>
        public override void SendData(byte[] theData)
        {
            // Stays 0 on failure, so TX listeners see 0 bytes for a failed send.
            int numberOfBytesSent = 0;

            // this is a wrapped call synchronous send
            var error = _client.SendData(theData, theData.Length);
            if (error == SocketErrorCodes.SOCKET_OK)
            {
                numberOfBytesSent = theData.Length;
            }
            else
            {
                DBG.e("UDP Error: " + error.ToString());
            }


            DBG.d("Synchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }


        /// <summary>
        /// Send data asynchronously
        /// </summary>
        /// <param name="theData">Data to send</param>
        public override void SendDataASync(byte[] theData)
        {
            bool success = true;

            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
            var error = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            // OK and OPERATION_PENDING count as accepted; any other code, SEND_BUSY included, is a
            // failed send and raises a 0-byte TX event.
            if ((error != SocketErrorCodes.SOCKET_OK) &&
                (error != SocketErrorCodes.SOCKET_OPERATION_PENDING))
            {
                success = false;
                DBG.w("Asynchronous send failed " + error);
            }

            // If not successful, raise failed send event (otherwise wait for callback for successful send)
            if (!success)
            {
                DBG.w("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }

        /// <summary>
        /// Callback after socket receives data
        /// </summary>
        void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived)
        {
            if (numberOfBytesReceived > 0)
            {
                // IncomingDataBuffer is as large as the whole buffer, so only the bytes received
                // are copied, for example 12 bytes out of a 65535-byte buffer.
                byte[] theData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                Raise_RX(this, theData);
                // Receive is re-armed only after a non-empty packet; a zero-length callback leaves
                // receiving stopped.
                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }

        }


        /// <summary>
        /// Callback after sent is finished
        /// </summary>
        void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            // Returning the amount of bytes sent for TX event
            Raise_TX(this, numberOfBytesSent);
        }


        public override string ToString()
        {
            return IsConnected ? LocalAddress + " is connected to " + RemoteAddress + ":" + Port : "Not Connected";
        }

    }
}
