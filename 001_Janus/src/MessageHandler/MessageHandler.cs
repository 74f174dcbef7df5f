using System;
using System.Collections.Generic;
using Janus.Comms;
using Janus.Timer;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Keeps the connect state of a link and reports its changes.
    /// </summary>
    public abstract class MessageHandlerBase : IDisposable
    {
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
        public event ConnectStateChangedEventHandler onConnectStateChanged;

        /// <summary>
        /// The connect state of a link that is up and takes commands; 0 is disconnected and the
        /// states between are the subclass's own.
        /// </summary>
        public const int CONNECTED = 0x7fff;

        int _connectState;

        public int ConnectState
        {
            get { return _connectState; }
        }

        protected void SetConnectState(int newState)
        {
            int oldState = _connectState;
            if (oldState == newState)
                return;
            _connectState = newState;
            var handler = onConnectStateChanged;
            if (handler != null)
                handler(newState, oldState);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Runs a command/response link over a CommsInterface: a queue with one command in flight at a
    /// time, replies and unsolicited input parsed by the subclass's OnHandleInput, time-outs with
    /// retries, and reconnecting after the link drops or fails to come up.
    /// </summary>
    public abstract class MessageHandler : MessageHandlerBase
    {
        static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(MessageHandler).FullName);

        /// <summary>Milliseconds the link has to come up before it is dropped and tried again.</summary>
        protected int CONNECTION_TIMEOUT = 10000;
        /// <summary>Milliseconds between keep-alive pings; 0 means none, as the links here poll through SendNextPoll.</summary>
        protected int PING_TIME_PERIOD = 0;

        /// <summary>Raised when a command got no reply after all its retries and was dropped.</summary>
        internal event MessageTimedOutDelegate onMessageTimedOut;

        readonly object _lock = new object();
        readonly Queue<MessageItem> _queue = new Queue<MessageItem>();
        MessageItem _inFlight;
        int _sendCount;
        bool _responseSeen;
        string _buffer = "";
        bool _closed = true;
        bool _reconnecting;
        CommsInterface _comms;
        AsyncTimer _responseTimer;
        AsyncTimer _connectTimer;
        AsyncTimer _reconnectTimer;

        public void Initialize(CommsInterface comms)
        {
            _comms = comms;
            _comms.onConnectionStatusChanged += onCommsConnectionChanged;
            _comms.onReceivedFromNetwork += onCommsReceived;
        }

        public void OpenComms()
        {
            lock (_lock)
            {
                _closed = false;
                _reconnecting = false;
            }
            connect();
        }

        public void CloseComms()
        {
            lock (_lock)
            {
                _closed = true;
                stopTimer(ref _connectTimer);
                stopTimer(ref _reconnectTimer);
            }
            Disconnect(true);
            SetConnectState(0);
        }

        void connect()
        {
            DBG.d("connect()");
            lock (_lock)
                _connectTimer = startTimer(_connectTimer, "Connect", CONNECTION_TIMEOUT, connectTimedOut);
            _comms.Connect();
        }

        void connectTimedOut(AsyncTimer firedBy)
        {
            if (ConnectState != CONNECTED)
            {
                DBG.w("link not up after " + CONNECTION_TIMEOUT + " ms");
                linkLost();
            }
        }

        void onCommsConnectionChanged(bool isConnected)
        {
            DBG.d("onCommsConnectionChanged(" + isConnected + ")");
            if (isConnected)
                OnConnected();
            else
                linkLost();
        }

        /// <summary>
        /// The link went down or did not come up: it is closed, the subclass is told, and unless it
        /// says to stay disconnected the link is opened again after the time it gives.
        /// </summary>
        void linkLost()
        {
            lock (_lock)
            {
                if (_closed || _reconnecting)
                    return;
                _reconnecting = true;
                stopTimer(ref _connectTimer);
            }
            Disconnect(false);

            bool keepDisconnected;
            int reconnectTime;
            OnDisconnected(out keepDisconnected, out reconnectTime);
            if (keepDisconnected)
                return;

            DBG.i("reconnecting in " + reconnectTime + " ms");
            lock (_lock)
                _reconnectTimer = startTimer(_reconnectTimer, "Reconnect", Math.Max(reconnectTime, 1), firedBy =>
                {
                    lock (_lock)
                    {
                        if (_closed)
                            return;
                        _reconnecting = false;
                    }
                    connect();
                });
        }

        /// <summary>
        /// The link is up: it is marked connected, polling starts and queued commands are sent.
        /// </summary>
        protected virtual void OnConnected()
        {
            lock (_lock)
                stopTimer(ref _connectTimer);
            SetConnectState(CONNECTED);
            SendNextPoll(true);
            sendNext(false);
        }

        protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            SetConnectState(0);
            keepDisconnected = false;
            reconnectTime = CONNECTION_TIMEOUT;
        }

        /// <summary>
        /// Closes the link; the command in flight is dropped, and the queue too when asked.
        /// </summary>
        protected virtual void Disconnect(bool discardRetryQueue)
        {
            lock (_lock)
            {
                stopTimer(ref _responseTimer);
                _inFlight = null;
                _buffer = "";
                if (discardRetryQueue)
                    _queue.Clear();
            }
            if (_comms != null)
                _comms.Disconnect();
        }

        /// <summary>
        /// Parses the start of the received text. lastSent is the command waiting for its reply, or
        /// null for input nobody asked for. Returns the text left over, or null when nothing could be
        /// used yet; async marks input that does not answer lastSent.
        /// </summary>
        protected abstract string OnHandleInput(string buffer, MessageItem lastSent, out bool more, out bool async);

        /// <summary>
        /// Called by OnHandleInput when it has used a complete response.
        /// </summary>
        protected void NetworkResponseReceived()
        {
            _responseSeen = true;
        }

        /// <summary>
        /// Called when the link comes up (immediatePoll) and each time the queue falls idle; the
        /// base has nothing to poll.
        /// </summary>
        protected virtual void SendNextPoll(bool immediatePoll)
        {
        }

        protected void AddMessage(MessageItem item)
        {
            lock (_lock)
            {
                item.markAsQueued();
                _queue.Enqueue(item);
            }
            sendNext(false);
        }

        /// <summary>
        /// Sends queued commands while none is waiting for a reply; one without a response handler
        /// is not waited for.
        /// </summary>
        void sendNext(bool fellIdle)
        {
            lock (_lock)
            {
                while (_inFlight == null && _queue.Count > 0 && ConnectState == CONNECTED)
                {
                    MessageItem item = _queue.Dequeue();
                    transmit(item);
                    if (item.ResponseHandler != null)
                    {
                        _inFlight = item;
                        _sendCount = 1;
                        _responseTimer = startTimer(_responseTimer, "Response", timeoutOf(item), responseTimedOut);
                    }
                    else
                    {
                        fellIdle = true;
                    }
                }
                if (!fellIdle || _inFlight != null || _queue.Count > 0 || ConnectState != CONNECTED)
                    return;
            }
            SendNextPoll(false);
        }

        void transmit(MessageItem item)
        {
            DBG.v("send " + item.Tag + ": " + item.Message);
            _comms.SendData(Janus.Comms.Comms.BYTE_ENCODING.GetBytes(item.Message.ToString()));
        }

        int timeoutOf(MessageItem item)
        {
            return item.Timeout > 0 ? item.Timeout : CONNECTION_TIMEOUT;
        }

        /// <summary>
        /// A command without its reply is sent again Retries times, then dropped.
        /// </summary>
        void responseTimedOut(AsyncTimer firedBy)
        {
            MessageItem dropped;
            lock (_lock)
            {
                dropped = _inFlight;
                if (dropped == null || firedBy != _responseTimer)
                    return;
                if (_sendCount <= dropped.Retries)
                {
                    DBG.w("no reply to " + dropped.Tag + ", sending again");
                    _sendCount++;
                    transmit(dropped);
                    _responseTimer = startTimer(_responseTimer, "Response", timeoutOf(dropped), responseTimedOut);
                    return;
                }
                DBG.w("no reply to " + dropped.Tag + ", dropped");
                _inFlight = null;
            }
            var handler = onMessageTimedOut;
            if (handler != null)
                handler(dropped);
            sendNext(true);
        }

        void onCommsReceived(byte[] data)
        {
            bool answered = false;
            lock (_lock)
            {
                _buffer += Janus.Comms.Comms.BYTE_ENCODING.GetString(data);
                while (_buffer.Length > 0)
                {
                    MessageItem pending = _inFlight;
                    bool more, async;
                    _responseSeen = false;
                    string rest = OnHandleInput(_buffer, pending, out more, out async);
                    // Input the pending command cannot use may be a line nobody asked for.
                    if (rest == null && pending != null)
                        rest = OnHandleInput(_buffer, null, out more, out async);
                    if (rest == null)
                        break;
                    _buffer = rest;
                    if (pending != null && pending == _inFlight && !async && _responseSeen)
                    {
                        stopTimer(ref _responseTimer);
                        _inFlight = null;
                        answered = true;
                    }
                }
            }
            if (answered)
                sendNext(true);
        }

        AsyncTimer startTimer(AsyncTimer timer, string name, int time, TimerCallback callback)
        {
            if (timer != null)
                timer.Dispose();
            timer = new AsyncTimer(name);
            timer.Callback = callback;
            timer.CreateTimer(time);
            return timer;
        }

        void stopTimer(ref AsyncTimer timer)
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                _closed = true;
                stopTimer(ref _responseTimer);
                stopTimer(ref _connectTimer);
                stopTimer(ref _reconnectTimer);
            }
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= onCommsConnectionChanged;
                _comms.onReceivedFromNetwork -= onCommsReceived;
            }
            base.Dispose(disposing);
        }
    }
}
