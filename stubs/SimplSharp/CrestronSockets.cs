// Stand-in for the processor's sockets (namespace Crestron.SimplSharp.CrestronSockets): a TCP client
// and a UDP server on real sockets of this machine, reporting through callbacks as the code expects.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// This stub defines only five statuses, while the processor's SocketStatus has more, such as
    /// SOCKET_STATUS_BROKEN_LOCALLY and SOCKET_STATUS_LINK_LOST, so no status handler here ever
    /// receives those.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY
    }

    /// <summary>
    /// Only four codes exist here, while the processor's SocketErrorCodes has many more; a failed
    /// TCP send in this stub comes back as SOCKET_NOT_CONNECTED whatever the cause.
    /// </summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_OPERATION_PENDING,
        SOCKET_ERROR_SEND_BUSY,
        SOCKET_NOT_CONNECTED
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient myTCPClient, SocketStatus clientSocketStatus);
    public delegate void TCPClientConnectCallback(TCPClient myTCPClient);
    public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);
    public delegate void TCPClientSendCallback(TCPClient myTCPClient, int numberOfBytesSent);
    public delegate void UDPServerReceiveCallback(UDPServer myUDPServer, int numberOfBytesReceived);
    public delegate void UDPServerSendCallback(UDPServer myUDPServer, int numberOfBytesSent);

    public class TCPClient : IDisposable
    {
        Socket _socket;
        int _generation;
        readonly object _lock = new object();

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
        {
            AddressClientConnectedTo = addressToConnectTo;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;
        public SocketStatus ClientStatus { get; private set; }
        public string AddressClientConnectedTo { get; private set; }
        public int PortNumber { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }

        void SetStatus(SocketStatus status)
        {
            if (ClientStatus == status)
                return;
            ClientStatus = status;
            var handler = SocketStatusChange;
            if (handler != null)
                handler(this, status);
        }

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            Socket socket;
            int generation;
            lock (_lock)
            {
                socket = _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                generation = ++_generation;
            }
            SetStatus(SocketStatus.SOCKET_STATUS_WAITING);
            Task.Run(async () =>
            {
                try
                {
                    // The address goes through IPAddress.Parse, so a host name throws here and
                    // ends as SOCKET_STATUS_CONNECT_FAILED, whereas the processor's client looks
                    // host names up through DNS.
                    await socket.ConnectAsync(IPAddress.Parse(AddressClientConnectedTo), PortNumber);
                    if (generation == _generation)
                        SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
                }
                catch (Exception)
                {
                    if (generation == _generation)
                        SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                }
                callback(this);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Socket socket;
            lock (_lock)
            {
                socket = _socket;
                _socket = null;
                _generation++;
            }
            if (socket != null)
                socket.Close();
            SetStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            Socket socket = _socket;
            if (socket == null || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                socket.Send(data, 0, length, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        /// <summary>An accepted send is queued: it answers pending, and the callback reports the bytes sent.</summary>
        public SocketErrorCodes SendDataAsync(byte[] data, int length, TCPClientSendCallback callback)
        {
            SocketErrorCodes result = SendData(data, length);
            if (result != SocketErrorCodes.SOCKET_OK)
                return result;
            Task.Run(() => callback(this, length));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Socket socket = _socket;
            int generation = _generation;
            if (socket == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async () =>
            {
                int count = 0;
                try
                {
                    count = await socket.ReceiveAsync(new ArraySegment<byte>(IncomingDataBuffer), SocketFlags.None);
                }
                catch (Exception)
                {
                }
                if (generation != _generation)
                    return;
                if (count <= 0)
                    SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public void Dispose()
        {
            DisconnectFromServer();
        }
    }

    public class UDPServer : IDisposable
    {
        Socket _socket;
        EndPoint _lastSender = new IPEndPoint(IPAddress.Any, 0);

        public UDPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize)
        {
            AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
            IPAddressLastMessageReceivedFrom = "0.0.0.0";
        }

        public string AddressToAcceptConnectionFrom { get; private set; }
        public int PortNumber { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }
        public string IPAddressLastMessageReceivedFrom { get; private set; }
        public SocketStatus ServerStatus { get; private set; }

        /// <summary>
        /// Binds a local port of its own and sends to the given address and port.
        /// </summary>
        public SocketErrorCodes EnableUDPServer()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.EnableBroadcast = true;
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            ServerStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            if (_socket != null)
                _socket.Close();
            _socket = null;
            ServerStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            Socket socket = _socket;
            if (socket == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            socket.SendTo(data, 0, length, SocketFlags.None, new IPEndPoint(IPAddress.Parse(AddressToAcceptConnectionFrom), PortNumber));
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>An accepted send is queued: it answers pending, and the callback reports the bytes sent.</summary>
        public SocketErrorCodes SendDataAsync(byte[] data, int length, UDPServerSendCallback callback)
        {
            SocketErrorCodes result = SendData(data, length);
            if (result != SocketErrorCodes.SOCKET_OK)
                return result;
            Task.Run(() => callback(this, length));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveCallback callback)
        {
            Socket socket = _socket;
            if (socket == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(() =>
            {
                int count = 0;
                try
                {
                    count = socket.ReceiveFrom(IncomingDataBuffer, ref _lastSender);
                    IPAddressLastMessageReceivedFrom = ((IPEndPoint)_lastSender).Address.ToString();
                }
                catch (Exception)
                {
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public void Dispose()
        {
            DisableUDPServer();
        }
    }
}
