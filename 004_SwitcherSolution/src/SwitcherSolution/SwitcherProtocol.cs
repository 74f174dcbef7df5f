/*
 * Adapts the platform's audio-video switcher protocol to an ArrangerComms object that does the
 * device communication. Initialize creates that object, sets its model and driver path, wires its
 * connection, serial, volume and mute callbacks, and starts a timer whose expiry opens the TCP
 * connection. Routing, volume, COM and CEC requests from the platform are parsed from string
 * identifiers into numbers and passed to the comm object. Feedback from the comm object is mapped
 * back to extenders found by API identifiers such as OUTPUT#3. Connection state goes to the base,
 * and a connect is also raised as OnStarted.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.ExtensionMethods;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Crestron.SimplSharp;
using Janus.Crestron.Liberty.IPEX_Series;
using static Janus.Crestron.Liberty.IPEX_Series.Arranger;
using Janus.Debug;
using Janus.Timer;
using SimplPlusEvent = Janus.Crestron.Liberty.IPEX6000.SimplPlusEvent;

namespace SwitcherSolution
{
    /// <summary>
    /// Defines <see cref="SwitcherProtocol" />.
    /// </summary>
    public class SwitcherProtocol : AAudioVideoSwitcherProtocol,IDisposable
    {
        #region Static Fields and Constants
        // set up logger
        protected static readonly Debug DBG = Debug.DBG;
        #endregion
        public event EventHandler<EventArgs> OnStarted;

        /// <summary>
        /// Public so the Switcher can read its CwsPath once connected; it is created in Initialize,
        /// so it is null before that.
        /// </summary>
        public ArrangerComms instance;

        protected IComPort _comPort;
        protected SimplTransport _simplComPort;
        protected string _ipAddress;
        protected int _port;
        protected uint _volume;
        protected int _switchSize;
        protected string _driverPath;
        protected ModelID _modelId;
        /// <summary>
        /// Set in Initialize and cleared by whichever of startTimeOut or Dispose runs first; both
        /// null it, so the other skips it.
        /// </summary>
        private AsyncTimer _startTimer;

        /// <summary>
        /// Defines the COMM_PORT_PATTERN
        /// </summary>
        private readonly Regex COMM_PORT_PATTERN = new Regex("COMM_(IN|OUT)#(\\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Handle driver user console commands.
        /// </summary>
        /// <param name="cmd">
        /// Console command.
        /// </param>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            // split command and parameters
            string[] data = cmd.ToString().Split(' ');

            // Only the first word is checked, lower-cased and as a substring, so "Debug on" or
            // "setdebug x" both pass the whole word array to Debug.ConsoleCommand; any other
            // command is ignored.
            if (data[0].ToLower().Contains("debug"))
                Debug.ConsoleCommand(data);
        }
        /// <summary>
        /// Delay value given to CreateTimer in Initialize, before the comm object opens its TCP
        /// connection.
        /// </summary>
        private int _startTime = 1000;

        /// <summary>
        /// Initializes a new instance of the <see cref="SwitcherProtocol"/> class.
        /// </summary>
        /// <param name="transport">
        /// The transport <see cref="ISerialTransport"/>.
        /// </param>
        /// <param name="id">
        /// The id of communication with the device
        /// </param>
        /// <param name="commPort">
        /// The comm port <see cref="IComPort"/>.
        /// </param>
        public SwitcherProtocol(ISerialTransport transport, byte id, IComPort commPort, int size, string driverPath)
            : base(transport, id)
        {
            // Each constructor stops the transport; the routing, volume, COM and CEC methods here
            // send through the comm object instead.
            transport.Stop();
            _comPort = commPort;
            _switchSize = size;
            _driverPath = driverPath;
        }

        /// <summary>
        /// The transport is cast to SimplTransport, so passing any other ISerialTransport throws
        /// InvalidCastException.
        /// </summary>
        public SwitcherProtocol(ISerialTransport transport, byte id, int size, string driverPath)
            : base(transport, id)
        {
            transport.Stop();
            _simplComPort = (SimplTransport)transport;
            _switchSize = size;
            _driverPath = driverPath;
        }

        /// <summary>
        /// Only this constructor stores the address, port and model that Initialize and
        /// startTimeOut read.
        /// </summary>
        public SwitcherProtocol(TcpTransport transport, byte id, string ipAddress, int port, int size, ModelID model, string driverPath)
            : base(transport, id)
        {
            _ipAddress = ipAddress;
            _port = port;
            _switchSize = size;
            transport.Stop();
            _driverPath = driverPath;
            _modelId = model;
        }

        /// <summary>
        /// The Initialize.
        /// </summary>
        /// <param name="driverData">
        /// The driverData <see cref="object"/>.
        /// </param>
        public override void Initialize(object driverData)
        {
            // initialize the base; handles connecting the protocol to the device
            base.Initialize(driverData);

            instance = new ArrangerComms();
            // The model enum is cast to ushort, so the comm object receives its numeric value.
            instance.SetModel((ushort)_modelId);
            instance.SetDriverPath(_driverPath);
            // All callbacks are wired before the timer is created, so feedback from the connection
            // opened in startTimeOut has handlers in place.
            instance.ConnectionStateDelegate = instance_ConnectionStatus;
            instance.ReceiveSerialData += instance_ReceiveSerialData;
            instance.OutputVolumeChanged += instance_OutputVolumeChanged;
            instance.MuteFeedbackDelegate = instance_MuteStatus;

            _startTimer = new AsyncTimer("start");
            _startTimer.Callback = startTimeOut;
            _startTimer.CreateTimer(_startTime);
        }
        /// <summary>
        /// Runs once: the timer is stopped, disposed and nulled before connecting. The int port is
        /// cast to ushort unchecked, so 65536 would wrap to 0.
        /// </summary>
        private void startTimeOut(AsyncTimer firedBy)
        {
            DBG.d("startTimeOut()");

            if (_startTimer != null)
            {
                _startTimer.Stop();
                _startTimer.Dispose();
                _startTimer = null;
            }
            instance.CreateTCPConnection(_ipAddress, (ushort)_port);
        }

        private void instance_SerialDataFeedback(object sender, SimplPlusEvent e)
        {
            if (e.ExpectStrings(2))
            {
                e.ExpectIntegers(1);
            }
        }

        private void instance_ConnectionStatus(ushort connected, SimplSharpString status)
        {
            DBG.i(string.Format("instance_ConnectionStatus : {0} {1}", connected, status));
            // Only the value 1 counts as connected. OnStarted fires on every such report, so a
            // reconnect raises it again and the Switcher handler rewrites the web link; the base
            // is told of every state.
            if (connected == 1)
            {
                // raise event that we are started
                if (OnStarted != null)
                    OnStarted(this, new EventArgs());
            }
            base.ConnectionChanged(connected == 1);
        }
        private void instance_MuteStatus(ushort output, ushort status)
        {
            DBG.i(string.Format("instance_MuteStatus : {0} {1}", output, status));
            // Output 3 is looked up as OUTPUT#3; if no extender has that identifier, the mute
            // feedback is dropped.
            string apiIdentifier = "OUTPUT#" + output.ToString();
            DBG.i(string.Format("instance_MuteStatus - ApiIdentifier : {0}", apiIdentifier));
            if (apiIdentifier.HasValue())
            {
                AudioVideoExtender extender = base.GetExtenderByApiIdentifier(apiIdentifier);
                if (extender != null)
                    extender.Muted = (status == 1);
            }
        }
        private void instance_ConfigurationStatus(object sender, SimplPlusEvent e)
        {
            // expect the connection strings
            e.ExpectStrings(1);
        }

        private void instance_OutputVolumeChanged(object o, OutputVolumeAttributesEventArgs e)
        {
            string apiIdentifier = "OUTPUT#" + e.Output.ToString();
            DBG.i(string.Format("_onVolumeFeedback - ApiIdentifier : {0}", apiIdentifier));
            if (apiIdentifier.HasValue())
            {
                AudioVideoExtender avExtender = base.GetExtenderByApiIdentifier(apiIdentifier);
                if (avExtender == null)
                    return;
                DBG.i(string.Format("_onVolumeFeedback - avExtender : {0} - level : {1}", avExtender.ApiIdentifier, e.Percent.ToString()));
                // The percentage is handed as text to the base's DeConstructExtenderVolume;
                // feedback for an unknown output has already returned above.
                DeConstructExtenderVolume(avExtender, e.Percent.ToString());
            }
        }

        public override void RouteVideoInput(string inputId, string outputId)
        {
            if (!string.IsNullOrEmpty(inputId) && !string.IsNullOrEmpty(outputId))
            {
                DBG.i("RouteVideoInput, inputId ====> " + inputId + " , outputId ====> " + outputId);
                // Identifiers such as "input5" and "output2" lose their prefix and are parsed,
                // giving SingleSwitch(2, 5, VideoOnly) with output first. The replace is
                // case-sensitive, so "Input5" or a non-numeric rest makes ushort.Parse throw, and
                // nothing here catches it.
                ushort input = ushort.Parse(inputId.Replace("input", ""));
                ushort output = ushort.Parse(outputId.Replace("output", ""));
                instance.SingleSwitch(output, input, (ushort)eRouteType.VideoOnly);
            }
        }

        public override void RouteAudioInput(string inputId, string outputId)
        {
            if (!string.IsNullOrEmpty(inputId) && !string.IsNullOrEmpty(outputId))
            {
                DBG.i("RouteAudioInput, inputId ====> " + inputId + " , outputId ====> " + outputId);
                ushort input = ushort.Parse(inputId.Replace("input", ""));
                ushort output = ushort.Parse(outputId.Replace("output", ""));
                // Audio is routed as two switches, left then right channel, from the same input to
                // the same output.
                instance.SingleSwitch(output, input, (ushort)eRouteType.AudioLeft);
                instance.SingleSwitch(output, input, (ushort)eRouteType.AudioRight);
            }
        }

        public override void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
            DBG.i(string.Format("Extender {0} to Volume {1}", extender.ApiIdentifier, volume.ToString()));

            try
            {
                // The extender identifier must have the form OUTPUT#n. A parse failure or any
                // error from the comm call is caught and written to the console rather than
                // propagated. The volume is cast to ushort unchecked, so values above 65535 wrap.
                ushort output = ushort.Parse(extender.ApiIdentifier.Replace("OUTPUT#", ""));
                instance.SetOutputVolume(output, (ushort)volume);
            }
            catch
            {
                System.Console.WriteLine(string.Format("Could not set {0} volume to {1}", extender.ApiIdentifier, volume.ToString()));
            }
        }

        protected override void SendDataToComPort(AudioVideoExtenderComPort port, string data, object[] parameters)
        {
            DBG.i(string.Format("SendDataToComPort : {0} - {1}", port.Id, data));
            // COMM_PORT_PATTERN matches ids such as COMM_OUT#4 in any case. Group 1 yields IN or
            // OUT as written in the id, and group 2 the port number, where Convert.ToUInt16 throws
            // above 65535. Ids that do not match are dropped without sending.
            Match match = COMM_PORT_PATTERN.Match(port.Id);
            if (match.Success)
            {
                string direction = match.Groups[1].Value;
                ushort portId = Convert.ToUInt16(match.Groups[2].Value);

                byte[] byteArray = System.Text.Encoding.ASCII.GetBytes(data);

                // The escaped hex text is logged; the leading "\\x" is added because the hexify
                // separator goes only between bytes. The data itself is sent, as the IPEX5100
                // model escapes it.
                string hexString = "\\x" + Debug.hexify(byteArray, 64u, "\\x");

                DBG.i(string.Format("SendDataToComPort Hexify : {0} - {1}", port.Id, hexString));
                instance.SendSerialData(direction, portId, data);
            }
        }

        private void instance_ReceiveSerialData(object o, SerialDataEventArgs e)
        {
            DBG.i(string.Format("instance_ReceiveSerialData : {0} : {1} - {2}", e.Direction, e.Id, e.Data));

            // get the port based on the returned direction and id
            AudioVideoExtender avExtender = base.GetExtenderByApiIdentifier(e.Direction + "PUT#" + e.Id.ToString());

            if (avExtender != null)
            {
                DBG.i(string.Format("instance_ReceiveSerialData Extender : {0}", avExtender.ApiIdentifier));
                // get the extenders comport
                AudioVideoExtenderComPort port = (AudioVideoExtenderComPort)avExtender.Ports.FirstOrDefault(p => p.Type == PortType.COM);

                // Only the extender's first COM port receives the data; an unknown identifier or
                // an extender with no COM port drops it.
                if (port != null)
                {
                    DBG.i(string.Format("instance_ReceiveSerialData OnIncomingData : {0}", e.Data));
                    // send data to the eninge's comm port
                    port.OnIncomingData(e.Data);
                }
            }
        }

        /// <summary>
        /// Each char is truncated to its low byte and written as two uppercase hex digits with no
        /// separator, so "Ab" becomes "4162"; an empty string gives an empty result.
        /// </summary>
        public static string CECStringToHex(string cec)
        {
            string returnString = "";
            foreach (char c in cec)
            {
                returnString += ((byte)c).ToString("X2");
            }
            return returnString;
        }

        protected override void SendDataToCecPort(AudioVideoExtenderCecPort port, string data, object[] parameters)
        {
            DBG.d(string.Format("SendDataToCecPort - Sending to : {0}", port.Id));
            // Only ids containing "cecOutput" are sent, and the remainder must be a number:
            // cecOutput2 sends to output 2. Other ids are ignored, and a non-numeric remainder
            // makes Convert.ToUInt16 throw.
            if (port.Id.Contains("cecOutput"))
            {
                instance.SendCEC(Convert.ToUInt16(port.Id.Replace("cecOutput", "")), CECStringToHex(data));
            }
        }

        /// <summary>
        /// The SetUserAttribute.
        /// </summary>
        /// <param name="attributeId">
        /// The attributeId <see cref="string"/>.
        /// </param>
        /// <param name="attributeValue">
        /// The attributeValue <see cref="string"/>.
        /// </param>
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            Log("attributeId" + attributeId);
            // Null or empty values return before the switch, so a Support attribute with no text
            // runs nothing.
            if (string.IsNullOrEmpty(attributeValue))
            {
                if (EnableLogging)
                {
                    Log("User attribute value was null or empty");
                }

                return;
            }

            switch (attributeId)
            {
                // The Support attribute's text is run as a console command, so it has an effect
                // only when its first word contains "debug".
                case "Support":
                    ConsoleCommand(attributeValue);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The SetUserAttribute.
        /// </summary>
        /// <param name="attributeId">
        /// The attributeId <see cref="string"/>.
        /// </param>
        /// <param name="attributeValue">
        /// The attributeValue <see cref="bool"/>.
        /// </param>
        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {
        }

        public override void Dispose()
        {
            DBG.d("Dispose()");
            // The timer is already null if startTimeOut ran, and the null check covers both cases.
            // Disposing instance below relies on Initialize having created it.
            if (_startTimer != null)
            {
                _startTimer.Stop();
                _startTimer.Dispose();
                _startTimer = null;
            }

            // The comm object is disposed after the timer is stopped and before the base protocol.
            instance.Dispose();

            base.Dispose();
        }
    }
}
