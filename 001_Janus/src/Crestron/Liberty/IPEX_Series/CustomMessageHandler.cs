/*
 * Runs a carriage-return-delimited text protocol on top of the MessageHandler base for an Arranger
 * parent. OnHandleInput splits the incoming buffer two ways: with no command outstanding it takes
 * one line, treats "Connection Successful" as the end of connecting and routes notify lines to the
 * parent; otherwise it looks for an ERROR line or a pattern from the last message's response map.
 * Polling skips the base's own scheme: SendNextPoll either calls the parent at once or arms a
 * one-shot timer that does so after the poll time. Connecting sets an awaiting-banner state first,
 * and only the banner line calls the base OnConnected.
 */
using System;
using System.Collections.Generic;
using Janus.Debug;
using Janus.MessageHandler;
using Janus.Timer;
using System.Text.RegularExpressions;

namespace Janus.Crestron.Liberty.IPEX_Series
{
    class CustomMessageHandler : MessageHandler.MessageHandler
    {
        static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(CustomMessageHandler).FullName);

        /// <summary>
        /// OnDisconnected treats any state above 1, this one included, as a live link and
        /// reconnects with no delay.
        /// </summary>
        const int AWAITING_STARTUP_BANNER = 3; // connected and awaiting banner before login
        /// <summary>
        /// Used as the connection timeout, the default poll interval and the reconnect delay, 5000
        /// ms each.
        /// </summary>
        const int CMD_TIMEOUT = 5000;

        /// <summary>
        /// Receives every poll request and each parsed notify or volume reply.
        /// </summary>
        Arranger _parent;
        protected override void Dispose(bool disposing)
        {
            DBG.d("CustomMessageHandler Dispose");
            // Null when no poll was scheduled or the last one already fired.
            if (_pollTimer != null)
                _pollTimer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Read only when a timer is armed, so a new value set by SetPollTime applies from the next
        /// scheduled poll.
        /// </summary>
        int _pollTime = CMD_TIMEOUT;
        AsyncTimer _pollTimer = null;
        public CustomMessageHandler(Arranger parent)
        {
            _parent = parent;
            this.CONNECTION_TIMEOUT = CMD_TIMEOUT;
            // remove serial specific polls
            PING_TIME_PERIOD = 0;
        }

        public void SetPollTime(int pollTime)
        {
            DBG.d($"SetPollTime: {pollTime}");
            _pollTime = pollTime;
        }
        /// <summary>
        /// If an immediate poll is requested then poll straight away.
        /// Otherwise the next poll is scheduled after the poll time, bypassing MessageHandler Base's Pollbank.
        /// </summary>
        protected override void SendNextPoll(bool immediatePoll)
        {
            // A pending poll is cancelled first, so an immediate or rescheduled poll replaces it
            // instead of adding a second.
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
            }

            if (immediatePoll)
            {
                _parent.SendNextPoll();
                return;
            }


            // A fresh one-shot timer each time; with the default it fires once after 5000 ms and
            // calls PollTimeOut.
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
            _pollTimer.CreateTimer(_pollTime);
        }

        void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.d("_pollTimeOut()");
            // Clearing the field lets Dispose and the next SendNextPoll skip a timer that has
            // already fired.
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }

            _parent.SendNextPoll();
        }

        internal void SendMessage(string msg, string tag)
        {
            SendMessage(msg, tag, null);
        }

        internal void SendMessage(string msg, string tag, Dictionary<string, Action<string>> responseHandler)
        {
            DBG.d("SendMessage " + msg);
            // Each command gets a 2000 ms timeout and 1 retry, with no block position and priority
            // 0.
            AddMessage(new MessageItem(msg, tag, 2000, 1) { ResponseExpectedWithFunction = responseHandler });
 
        }

        /// <summary>
        /// Returns the unconsumed rest of the buffer, or null when nothing in it was used; more is
        /// always false.
        /// </summary>
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;

            // Only the first CR-terminated line is taken; for "notify stream x\rrest", data is
            // "notify stream x" and "rest" is returned. Without a CR the result is null.
            if (lastSent == null)
            {
                // got something when we weren't expecting anything
                string linePattern = @"([^\r]*)\r";
                Match m = Regex.Match(inputBuffer, linePattern, RegexOptions.Singleline);
                if (m.Success)
                {
                    string data = m.Groups[1].Value;
                    DBG.d("Async data: " + m.Groups[1].Value);
                   
                    if (data.IndexOf("Connection Successful") != -1)
                    {
                        // The device will connect to network, then the serial port, and send this back
                        // at this point we're good to go with regard to the network link
                        base.OnConnected();
                    }

                    // check for Notify: get all
                    var notifyMatch = Regex.Match(data, @"notify (\w+)", RegexOptions.Singleline);
                    // The word after the first "notify " in the line picks the handler; unknown
                    // words still consume the line.
                    if (notifyMatch.Success)
                    {
                        var notifyType = notifyMatch.Groups[1].Value;
                        switch (notifyType)
                        {
                            case "stream":
                                _parent.handleNotifyStream(data);
                                break;
                            case "serial":
                                _parent.handleNotifySerial(data);
                                break;
                            case "network":
                                _parent.handleNotifyNetwork(data);
                                break;
                            case "display":
                                _parent.handleNotifyDisplay(data);
                                break;
                            case "source":
                                _parent.handleNotifySource(data);
                                break;
                            default:
                                break;
                        }
                    }

                    inputBuffer = inputBuffer.Substring(m.Index + m.Length);
                    NetworkResponseReceived();
                    async = true;
                }
                else
                {
                    // nothing doing
                    inputBuffer = null;
                }


                return inputBuffer;
            }

            // check for error first
            bool found = false;
            // Any ERROR line completes the pending command; data after it stays in the buffer.
            var errorMatch = Regex.Match (inputBuffer, "ERROR[^\\r]*\\r", RegexOptions.Singleline);
            // The ERROR check runs before the response patterns, so it wins even if a pattern
            // would match, and any text before the ERROR line is dropped with it.
            if (errorMatch.Success) {
                inputBuffer = inputBuffer.Substring(errorMatch.Index + errorMatch.Length);
                found = true;
                NetworkResponseReceived ();
            }
            else if(lastSent.ResponseExpectedWithFunction != null) {
                // Patterns are tried in dictionary order and the first match wins; its first
                // capture group is passed on, or an empty string if the pattern has none.
                foreach (KeyValuePair<string, Action<string>> kvp in lastSent.ResponseExpectedWithFunction) {

                    Match m = Regex.Match(inputBuffer, kvp.Key);
                    if (m.Success) {
                        Console.WriteLine(m.Index);
                        Console.WriteLine(m.Value);

                        
                        found = true;
                        // Call function

                        if (lastSent.Tag.Contains ("GetVolume_")) {
                            // Tags containing "GetVolume_" go to the parent's volume handler with
                            // the full tag, instead of the pattern's own action.
                            _parent.handleVolumeRequest (lastSent.Tag, m.Groups [1].Value);
                        } else {
                            kvp.Value.Invoke(m.Groups[1].Value);
                        }

                        // The reply is removed; data after it stays in the buffer.
                        inputBuffer = inputBuffer.Substring(m.Index + m.Length);
                        NetworkResponseReceived();

                        break;
                    }
                }
            }
            else if(lastSent.ResponseExpectedWithFunction == null)
                DBG.d("No ResponseExpectedWithFunction" + lastSent.Message);
            
            // Also reached when the last message has no response map, so such a buffer yields
            // null.
            if (!found)
            {
                // nothing interesting in the input
                inputBuffer = null;
            }


            return inputBuffer;
        }

        protected override void OnConnected()
        {
            DBG.i("onConnected()");
            // Enters state 3 rather than the base's connected handling, which waits for the banner
            // line.
            this.SetConnectState(AWAITING_STARTUP_BANNER);
        }

        protected override void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            DBG.i("onDisconnected()");

            // Reconnecting is always allowed; only the delay varies.
            keepDisconnected = false;
            // A link that was up or awaiting its banner reconnects at once; otherwise it waits
            // CMD_TIMEOUT (5000 ms).
            reconnectTime = ConnectState > 1 ? 0 : CMD_TIMEOUT;
            // Reset after the delay is chosen, since the choice reads the state from before the
            // drop.
            this.SetConnectState(0);
        }

        /// <summary>
        /// The argument is ignored; the base is always asked to discard its retry queue.
        /// </summary>
        protected override void Disconnect(bool discardRetryQueue)
        {
            // stop retrying to connect/login
            base.Disconnect(true);	
        }
    }
}
