/*
 * Defines the three link states a socket reports and the abstract base that concrete transports
 * derive from. A subclass supplies connecting, disconnecting and blocking or asynchronous sends,
 * then reports results through the three protected Raise_ methods. Each Raise_ method takes the
 * socket to name as an argument rather than using this, so the caller decides which socket appears
 * in the event.
 */
namespace Janus.Comms
{
    public enum J_SocketStatus
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED
    }

    /// <summary>
    /// Base of the socket classes: the connect, disconnect and send operations they implement, and
    /// the status, receive and transmit events they raise.
    /// </summary>
    public abstract class Socket
    {
        /// <summary>
        /// 65535 equals ushort.MaxValue.
        /// </summary>
        public const int DEFAULT_BUFFERSIZE = 65535;

        public delegate void J_SocketStatusChangeEventHandler(Socket socket, J_SocketStatus status);
        public delegate void J_SocketRXEventHandler(Socket socket, byte[] data);
        public delegate void J_SocketTXEventHandler(Socket socket, int numberOfBytesSent);

        public event J_SocketStatusChangeEventHandler SocketStatusChange;
        public event J_SocketRXEventHandler DataRX;
        public event J_SocketTXEventHandler DataTX;

        public abstract void ConnectTo(string host, int port, int bufferSize);
        public abstract void ConnectTo(string host, int port);
        public abstract void Disconnect();
        public abstract void SendData(byte[] theData);
        public abstract void SendDataASync(byte[] theData);

        protected void Raise_SocketStatusChange(Socket socket, J_SocketStatus status)
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a call on null.
            var handler = SocketStatusChange;
            if (handler != null)
                handler(socket, status);
        }

        protected void Raise_RX(Socket socket, byte[] data)
        {
            var handler = DataRX;
            if (handler != null)
                handler(socket, data);
        }

        protected void Raise_TX(Socket socket, int numberOfBytesSent)
        {
            var handler = DataTX;
            if (handler != null)
                handler(socket, numberOfBytesSent);
        }
    }
}
