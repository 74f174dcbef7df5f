/*
 * Translates the host's switcher and extender calls into ArrangerComms requests, and turns
 * ArrangerComms events back into host notifications. Each constructor stores the routing size and
 * driver path and stops the transport it is given. Only the TCP constructor keeps an address and
 * port. Initialize must run before anything else, because it creates the ArrangerComms instance
 * that every routing, serial and CEC method calls. Incoming serial data and the connection status
 * events both come back through handlers that Initialize subscribes.
 */
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Janus.Crestron.Liberty.IPEX6000;
using Janus.Debug;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SwitcherSolution
{
    using Crestron.SimplSharp;

    public class SwitcherProtocol : AAudioVideoSwitcherProtocol, IDisposable
    {
        protected static readonly Debug DBG = Debug.DBG;

        public ArrangerComms instance;
        protected IComPort _comPort;
        protected SimplTransport _simplComPort;
        protected string _ipAddress;
        protected int _port;
        protected int _switchSize;
        protected string _driverPath;

        /// <summary>
        /// Splits the command on single spaces, so "DEBUG on" gives a first token "debug" and the
        /// whole token array goes to the debug handler; commands whose first token lacks "debug"
        /// are ignored.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            string[] data = cmd.ToString().Split(' ');
            if (data[0].ToLower().Contains("debug"))
            {
                Debug.ConsoleCommand(data);
            }
        }

        public SwitcherProtocol(ISerialTransport transport, byte id, IComPort commPort, int size, string driverPath)
            : base(transport, id)
        {
            transport.Stop();
            _comPort = commPort;
            _switchSize = size;
            _driverPath = driverPath;

        }

        public SwitcherProtocol(ISerialTransport transport, byte id, int size, string driverPath)
            : base(transport, id)
        {
            transport.Stop();
            _simplComPort = (SimplTransport)transport;
            _switchSize = size;
            _driverPath = driverPath;
        }

        public SwitcherProtocol(TcpTransport transport, byte id, string ipAddress, int port, int size, string driverPath)
            : base(transport, id)
        {
            _ipAddress = ipAddress;
            _port = port;
            _switchSize = size;
            transport.Stop();
            _driverPath = driverPath;
        }

        /// <summary>
        /// The order matters: the driver path is set and both events are hooked before the TCP
        /// connection is opened, so the first status or data event has a handler waiting.
        /// </summary>
        public override void Initialize(object driverData)
        {
            base.Initialize(driverData);
            instance = new ArrangerComms();
            instance.SetDriverPath(_driverPath);
            instance.ReceiveSerialData += instance_ReceiveSerialData;
            Arranger.Instance().ConnectionStatus += instance_ConnectionStatus;
            instance.CreateTCPConnection(_ipAddress, (ushort)_port);
        }

        private void instance_SerialDataFeedback(object sender, SimplPlusEvent e)
        {
            if (e.ExpectStrings(2))
            {
                e.ExpectIntegers(1);
            }
        }

        /// <summary>
        /// The event is acted on only when it carries one string and one integer; an integer of 1
        /// reports connected, and any other value reports disconnected.
        /// </summary>
        private void instance_ConnectionStatus(object sender, SimplPlusEvent e)
        {
            if (e.ExpectStrings(1))
            {
                if (e.ExpectIntegers(1))
                {
                    DBG.i(string.Format("instance_ConnectionStatus : {0}", e.Strings[0]));
                    ConnectionChanged(e.Integers[0] == 1);
                }
            }
        }

        private void instance_ConfigurationStatus(object sender, SimplPlusEvent e)
        {
            e.ExpectStrings(1);
        }

        public override void Dispose()
        {
            DBG.d("Dispose()");
            base.Dispose();
        }

        /// <summary>
        /// Empty or null ids are ignored; "input3" and "output5" become 3 and 5, and a remainder
        /// that is not a number makes ushort.Parse throw.
        /// </summary>
        public override void RouteVideoInput(string inputId, string outputId)
        {
            if (!string.IsNullOrEmpty(inputId) && !string.IsNullOrEmpty(outputId))
            {
                DBG.i("RouteVideoInput, inputId ====> " + inputId + " , outputId ====> " + outputId);
                ushort input = ushort.Parse(inputId.Replace("input", ""));
                ushort output = ushort.Parse(outputId.Replace("output", ""));
                // Argument order is output, then input; the third value selects what is switched,
                // and audio routing uses the two audio switch types instead.
                instance.SingleSwitch(output, input, (ushort)Arranger.VideoSwitchType);

            }
        }
        public override void RouteAudioInput(string inputId, string outputId)
        {
            if (!string.IsNullOrEmpty(inputId) && !string.IsNullOrEmpty(outputId))
            {
                DBG.i("RouteAudioInput, inputId ====> " + inputId + " , outputId ====> " + outputId);
                ushort input = ushort.Parse(inputId.Replace("input", ""));
                ushort output = ushort.Parse(outputId.Replace("output", ""));
                // Audio routing sends two switches, analog and digital, for the same output and
                // input pair.
                instance.SingleSwitch(output, input, (ushort)Arranger.AnalogAudioSwitchType);
                instance.SingleSwitch(output, input, (ushort)Arranger.DigitalgAudioSwitchType);

            }
        }

        public override void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
            DBG.i(string.Format("Extender {0} to Volume {1}", extender.ApiIdentifier, volume.ToString()));
        }

        /// <summary>
        /// Matches ids such as "COMM_IN#2" or "comm_out#12", capturing the direction and the port
        /// number.
        /// </summary>
        private readonly Regex COMM_PORT_PATTERN = new Regex(@"COMM_(IN|OUT)#(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Port ids that do not match the pattern are dropped without any error. The data goes out
        /// as ASCII bytes, and the leading "\x" gives the first byte the same marker that is passed
        /// as the separator.
        /// </summary>
        protected override void SendDataToComPort(AudioVideoExtenderComPort port, string data, object[] parameters)
        {
            DBG.i(string.Format("SendDataToComPort : {0} - {1}", port.Id, data));

            var match = COMM_PORT_PATTERN.Match(port.Id);
            if (match.Success)
            {
                var direction = match.Groups[1].Value;
                var portId = Convert.ToUInt16(match.Groups[2].Value);
                var byteData = Encoding.ASCII.GetBytes(data);
                var hexData = "\\x" + Debug.hexify(byteData, 64u, "\\x");
                DBG.i(string.Format("SendDataToComPort Hexify : {0} - {1}", port.Id, hexData));

                instance.SendSerialData(direction, portId, hexData);
            }
        }

        /// <summary>
        /// Rebuilds the extender identifier from the event, so direction "IN" and id 2 look up
        /// "INPUT#2". Data is dropped when no extender matches or the extender has no COM port.
        /// Only the first COM port on the extender receives the data.
        /// </summary>
        private void instance_ReceiveSerialData(object o, SerialDataEventArgs e)
        {
            DBG.i(string.Format("instance_ReceiveSerialData : {0} : {1} - {2}", e.Direction, e.Id, e.Data));
            var extender = GetExtenderByApiIdentifier(string.Format("{0}PUT#{1}", e.Direction, e.Id));
            if (extender != null)
            {
                DBG.i(string.Format("instance_ReceiveSerialData Extender : {0}", extender.ApiIdentifier));
                var port = extender.Ports.FirstOrDefault(p => p.Type == PortType.ComPort) as AudioVideoExtenderComPort;
                if (port != null)
                {
                    DBG.i(string.Format("instance_ReceiveSerialData OnIncomingData : {0}", e.Data));
                    port.OnIncomingData(e.Data);
                }

            }
        }

        /// <summary>
        /// Writes each character as two uppercase hex digits, so "AB" becomes "4142" and an empty
        /// string gives "". The byte cast keeps only the low eight bits of each character.
        /// </summary>
        public static string CECStringToHex(string cec)
        {
            string str = "";
            foreach (char c in cec)
            {
                var b = (byte)c;
                str += b.ToString("X2");
            }

            return str;
        }

        /// <summary>
        /// Only ids containing "cecOutput" are sent, with the rest of the id used as the output
        /// number, so "cecOutput3" targets output 3.
        /// </summary>
        protected override void SendDataToCecPort(AudioVideoExtenderCecPort port, string data, object[] parameters)
        {
            DBG.d(string.Format("SendDataToCecPort - Sending to : {0}", port.Id));
            if (port.Id.Contains("cecOutput"))
            {
                instance.SendCEC(Convert.ToUInt16(port.Id.Replace("cecOutput", "")), CECStringToHex(data));
            }
        }

        /// <summary>
        /// Sets a user defined attribute on the driver.
        /// </summary>
        /// <param name="attributeId">The ID of the attribute.</param>
        /// <param name="attributeValue">The value of the attribute.</param>
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            // The id is logged whether or not logging is enabled, but the empty-value message is
            // logged only when logging is enabled.
            Log("attributeId" + attributeId);
            if (string.IsNullOrEmpty(attributeValue))
            {
                if (EnableLogging)
                {
                    Log("User attribute value was null or empty");
                }
                return;
            }

            // Only "Support" is acted on, and its value is passed to ConsoleCommand as a debug
            // command. Any other id is ignored.
            switch (attributeId)
            {
                case "Support":
                    {

                        ConsoleCommand(attributeValue);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets a user defined attribute on the driver.
        /// </summary>
        /// <param name="attributeId">The ID of the attribute.</param>
        /// <param name="attributeValue">The value of the attribute.</param>
        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {

        }



    }
}
