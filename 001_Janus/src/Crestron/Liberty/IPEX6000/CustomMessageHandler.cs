using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Janus.Crestron.Liberty.IPEX6000;
using Janus.Debug;
using Janus.MessageHandler;

/// implementing the base MessageHandler class so we can customize it to our hardware

namespace Janus.Crestron.Liberty.IPEX6000
{
    internal class CustomMessageHandler : MessageHandler.MessageHandler
    {
        private static readonly Debug.Debug DBG = new Debug.Debug(typeof(CustomMessageHandler).FullName);

        private const int AWAITING_STARTUP_BANNER = 3;
        private const int CMD_TIMEOUT = 3000;
        private Arranger _parent;

        public CustomMessageHandler(Arranger parent)
        {
            _parent = parent;

            CONNECTION_TIMEOUT = 5000;
            // A ping period of zero is given to the base class for the keep-alive.
            PING_TIME_PERIOD = 0;
        }

        /// <summary>
        /// sends a message and expects no loopback
        /// </summary>
        internal void SendMessage(string msg, string tag)
        {
            SendMessage(msg, tag, null);
        }

        /// <summary>
        /// sends a message and expects the response message to match the regex string in responseHandler
        /// </summary>
        /// <param name="msg">the sent message</param>
        /// <param name="tag">descriptor of message</param>
        /// <param name="responseHandler">regex texts that will be used to match against response, each with its handler</param>
        internal void SendMessage(string msg, string tag, Dictionary<String, Action<String>> responseHandler)
        {
            DBG.d("SendMessage " + msg);

            // Each item carries a 2000 ms value and a count of 1 for the base queue.
            MessageItem item = new MessageItem(msg, tag, 2000, 1);
            item.ResponseExpectedWithFunction = responseHandler;

            AddMessage(item);
        }
        //we need to implement this function which should handle the input from the display
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;

            // A null last-sent item means the data is unsolicited, so it is parsed as a notice
            // rather than as a reply.
            if (lastSent == null) //We are receiving data that is not from a response to a message we sent
            {
                // Only text up to a carriage return is taken; a partial line stays buffered until
                // its terminator arrives.
                string pattern = @"([^\r]*)\r"; //Peel off and complete commands, looking for a carriage return

                Match match = Regex.Match(inputBuffer, pattern, RegexOptions.Singleline);

                if (match.Success)
                {
                    //pull the whole command off and parse it
                    string msg = match.Groups[1].Value;
                    DBG.d("Async data: " + match.Groups[1].Value);

                    // The banner marks the link as up even though no command was sent.
                    if (msg.IndexOf("Connection Successful") != -1)
                    {
                        base.OnConnected();
                    }

                    // The word after "notify" picks the handler; unknown module types are consumed
                    // without being dispatched.
                    Match m = Regex.Match(msg, @"notify (\w+)", RegexOptions.Singleline);
                    if (m.Success)
                    {
                        string moduleType = m.Groups[1].Value;
                        switch(moduleType) {
                            case "stream":
                                _parent.handleNotifyStream(msg);
                                break;
                            case "serial":
                                _parent.handleNotifySerial(msg);
                                break;
                            case "network":
                                _parent.handleNotifyNetwork(msg);
                                break;
                            case "display":
                                _parent.handleNotifyDisplay(msg);
                                break;
                            case "source":
                                _parent.handleNotifySource(msg);
                                break;
                        }
                    }

                    //remove this response from the buffer
                    inputBuffer = inputBuffer.Substring(match.Index + match.Length);

                    //we received a complete response message
                    NetworkResponseReceived();

                    async = true;
                }
                else
                {
                    // Returning null leaves the partial line in place to wait for more input.
                    inputBuffer = null;
                }

                return inputBuffer;
            }


            else
            {
                bool matchFound = false;

                //process data based on expected response for command that was sent

                string errPattern = "ERROR[^\r]*\r";
                // An error reply completes the command with no handler called; data after it
                // stays in the buffer.
                Match err = Regex.Match(inputBuffer, errPattern, RegexOptions.Singleline);
                if (err.Success) //Check for error
                {
                    inputBuffer = inputBuffer.Substring(err.Index + err.Length);
                    matchFound = true;
                    NetworkResponseReceived();
                }

                else if (lastSent.ResponseExpectedWithFunction != null)
                {
                    // Patterns are tried in dictionary order and only the first match runs; each
                    // pattern needs a capture group, since group one is passed to the handler.
                    foreach (KeyValuePair<string, Action<string>> entry in lastSent.ResponseExpectedWithFunction) //Lets grab each expected response
                    {
                        Match reply = Regex.Match(inputBuffer, entry.Key); //save the match
                        if (reply.Success) //check for a successful match
                        {
                            Console.WriteLine(reply.Index);
                            Console.WriteLine(reply.Value);
                            matchFound = true;
                            entry.Value.Invoke(reply.Groups[1].Value); //pass the first captured group to the handler
                            // The reply is removed; any bytes after it stay for the next pass.
                            inputBuffer = inputBuffer.Substring(reply.Index + reply.Length); //remove the reply from our buffer
                            NetworkResponseReceived();
                            break;
                        }
                    }
                }

                // With no match, null is returned so the command stays pending until more data
                // comes or it times out.
                if (!matchFound)
                {
                    inputBuffer = null;
                }

                return inputBuffer;
            }
        }


        /// <summary>
        /// Called when the base class determines the connection has been established
        /// </summary>
        protected override void OnConnected()
        {
            // Startup banner handling comes from the unsolicited "Connection Successful" path, so
            // the state is only moved to awaiting banner here.
            DBG.i("onConnected()");
            //since we already handle this on a different connection, we will set our connection state to awaiting startup banner
            SetConnectState(AWAITING_STARTUP_BANNER);
        }

        /// <summary>
        /// Called when connection to the device has been dropped,
        /// </summary>
        /// <param name="keepDisconnected">if true, indicates the driver should remain disconnected</param>
        /// <param name="reconnectTime">indicates how many milliseconds to wait before attempting to reconnect</param>
        protected override void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            DBG.i("onDisconnected()");

            keepDisconnected = false;
            // A state above one reconnects at once; otherwise it waits 5000 ms. The state is
            // read before it is reset.
            reconnectTime = (ConnectState > 1) ? 0 : 5000;
            SetConnectState(0);
        }

        /// <summary>
        /// requests the base class perform a disconnect
        /// </summary>
        protected override void Disconnect(bool discardRetryQueue)
        {
            // The retry queue is always discarded, whatever the caller asks.
            base.Disconnect(true);
        }
    }
}
