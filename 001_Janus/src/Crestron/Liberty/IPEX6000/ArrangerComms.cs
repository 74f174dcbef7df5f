#region Using Statements

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.CrestronIO;
using Janus.Debug;

#endregion

namespace Janus.Crestron.Liberty.IPEX6000
{
    /// <summary>
    /// This is the SIMPL+ facade over the Arranger singleton. Commands are forwarded unchanged, and
    /// singleton events are turned into callback delegates and the ReceiveSerialData event.
    /// </summary>
    public class ArrangerComms
    {
        // # CLASS VARIABLES # //

        #region Constants
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(ArrangerComms).FullName);
        #endregion

        #region ReceiveSerialData Event
        public delegate void ReceiveDataHandler(object o, SerialDataEventArgs e);

        private ReceiveDataHandler _receiveSerialData;

        public event ReceiveDataHandler ReceiveSerialData
        {
            // Synchronized locks the instance for add and remove, so handlers combined into
            // _receiveSerialData from different threads are not lost.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _receiveSerialData += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _receiveSerialData -= value;
            }
        }
        #endregion ReceiveSerialData Event

        /// <summary>
        /// Path location of the Arranger CWS Files.
        /// </summary>
        public string CwsPath
        {
            // This is read from the shared Arranger, not stored per instance.
            get { return Arranger.Instance().CwsPath; }
        }

        public bool Connected
        {
            get
            {
                // This reads the shared Arranger's state, so all instances report the same value;
                // a link that has not reported yet is not connected.
                return Arranger.Instance().Connected.GetValueOrDefault();
            }
        }

        #region Delegates
        public delegate void IntAndStringDelegate(ushort int1, SimplSharpString str);
        public delegate void StringDelegate(SimplSharpString str);
        public delegate void TwoIntParamDelegate(ushort int1, ushort value2);
        public delegate void ThreeIntParamDelegate(ushort int1, ushort int2, ushort int3);
        
        /// <summary>
        /// The caller assigns these callbacks. Each one is null-checked before use, so feedback for
        /// an unassigned callback is dropped.
        /// </summary>
        public IntAndStringDelegate AliasExtractInDelegate { get; set; }        
        public IntAndStringDelegate AliasExtractOutDelegate { get; set; }        
        public ThreeIntParamDelegate SwitchFeedbackDelegate { get; set; }        
        public TwoIntParamDelegate InputDetectFeedbackDelegate { get; set; }        
        public TwoIntParamDelegate OutputDetectFeedbackDelegate { get; set; }        
        public TwoIntParamDelegate InputOnlineFeedbackDelegate { get; set; }        
        public TwoIntParamDelegate OutputOnlineFeedbackDelegate { get; set; }        
        public IntAndStringDelegate ConnectionStateDelegate { get; set; }        
        public StringDelegate ConfigurationStateDelegate { get; set; }        

        // End Delgates //
        #endregion

        // # CLASS METHODS # //

        // ## Constructors ## //

        /// <summary>
        /// A helper for SIMPL+ implementations
        /// </summary>
        public ArrangerComms()
        {
            // Every instance subscribes to the one shared Arranger, so each instance created adds
            // another set of handlers until it is disposed. All instances receive the same feedback.
            Arranger.Instance().ConfigurationStatus += ArrangerComms_ConfigurationStatus;
            Arranger.Instance().ConnectionStatus += ArrangerComms_ConnectionStatus;
            Arranger.Instance().InputAdded += ArrangerComms_InputAdded;
            Arranger.Instance().OutputAdded += ArrangerComms_OutputAdded;
            Arranger.Instance().SwitchFeedback += ArrangerComms_SwitchFeedback;
            Arranger.Instance().InputHotplug += ArrangerComms_InputHotplug;
            Arranger.Instance().OutputHotplug += ArrangerComms_OutputHotplug;
            Arranger.Instance().InputOnlineState += ArrangerComms_InputOnlineState;
            Arranger.Instance().OutputOnlineState += ArrangerComms_OutputOnlineState;

            Arranger.Instance().SerialDataFeedback += ArrangerComms_SerialDataFeedback;
        }

        private void ArrangerComms_SerialDataFeedback(object sender, SimplPlusEvent e)
        {
            // Serial feedback reaches subscribers only when the event passes ExpectStrings(2) and
            // ExpectIntegers(1). Otherwise it is dropped without notice. Integers[0] becomes the
            // id and Strings[0], Strings[1] keep their order in the event args.
            if (_receiveSerialData != null && e.ExpectStrings(2) && e.ExpectIntegers(1))
            {
                _receiveSerialData(this, new SerialDataEventArgs(e.Integers[0], e.Strings[0], e.Strings[1]));
            }
        }

        private void ArrangerComms_OutputHotplug(object sender, SimplPlusEvent e)
        {
            // Hotplug feedback needs two integers, passed in event order.
            if (OutputDetectFeedbackDelegate != null && e.ExpectIntegers(2))
            {
                OutputDetectFeedbackDelegate(e.Integers[0], e.Integers[1]);
            }
        }

        private void ArrangerComms_InputHotplug(object sender, SimplPlusEvent e)
        {
            if (InputDetectFeedbackDelegate != null && e.ExpectIntegers(2))
            {
                InputDetectFeedbackDelegate(e.Integers[0], e.Integers[1]);
            }
        }

        private void ArrangerComms_OutputOnlineState(object sender, SimplPlusEvent e)
        {
            // Online feedback needs two integers, passed in event order.
            if (OutputOnlineFeedbackDelegate != null && e.ExpectIntegers(2))
            {
                OutputOnlineFeedbackDelegate(e.Integers[0], e.Integers[1]);
            }
        }

        private void ArrangerComms_InputOnlineState(object sender, SimplPlusEvent e)
        {
            if (InputOnlineFeedbackDelegate != null && e.ExpectIntegers(2))
            {
                InputOnlineFeedbackDelegate(e.Integers[0], e.Integers[1]);
            }
        }

        private void ArrangerComms_SwitchFeedback(object sender, SimplPlusEvent e)
        {
            // The log line is written even when no delegate is assigned or the event fails the
            // integer check.
            DBG.v("Fire SwitchFeedbackDelegate");
            // Three integers are needed for the switch callback. It passes them in the order they
            // arrive in the event.
            if (SwitchFeedbackDelegate != null && e.ExpectIntegers(3))
            {
                SwitchFeedbackDelegate(e.Integers[0], e.Integers[1], e.Integers[2]);
            }
        }

        private void ArrangerComms_OutputAdded(object sender, SimplPlusEvent e)
        {
            // Alias feedback passes the first integer and first string once the event passes both
            // checks.
            if (AliasExtractOutDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                AliasExtractOutDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_InputAdded(object sender, SimplPlusEvent e)
        {
            if (AliasExtractInDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                AliasExtractInDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_ConnectionStatus(object sender, SimplPlusEvent e)
        {
            // The connection state passes the first integer and first string of the event.
            if (ConnectionStateDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                ConnectionStateDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_ConfigurationStatus(object sender, SimplPlusEvent e)
        {
            // The configuration state needs only one string. Integers in the event are ignored.
            if (ConfigurationStateDelegate != null && e.ExpectStrings(1))
            {
                ConfigurationStateDelegate(e.Strings.First());
            }
        }

        /// <summary>
        /// Processes a string, previously received from the console (CrestronConsole.EnqueueConsoleCommand)
        /// via the ProcessorExtensionDeviceClass._consoleCommand delegate.
        /// </summary>
        /// <param name="cmdString"></param>
        public void ConsoleCommand(SimplSharpString cmdString)
        {
            // Several commands can be sent at once, separated by ';'. For example, "debug a;foo"
            // forwards ["debug","a"] and ignores "foo". Empty input yields one empty token, which
            // matches nothing and does no harm.
            string[] cmds = cmdString.ToString().Split(';');
            foreach (string currCmdString in cmds)
            {
                // Runs of spaces produce empty tokens, which are passed on as they are.
                string[] cmdTokens = currCmdString.Trim().Split(' '); // split by spaces
                // The match is case-insensitive and tests whether the first word contains "debug",
                // not whether it equals it.
                if (cmdTokens[0].ToLower().Contains("debug"))
                {
                    Janus.Debug.Debug.ConsoleCommand(cmdTokens);
                }
            }
        }

        bool _tcpCreated;
        /// <summary>
        /// Create connection to Arranger matrix
        /// </summary>
        /// <param name="Ip_Address"></param>
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            // Only the first call on this instance opens a connection, and later addresses or
            // ports are ignored. The flag is set after the call, so if the call throws, a retry is
            // still allowed. Another instance still reaches the shared Arranger.
            if (!_tcpCreated)
            {
                Arranger.Instance().CreateTCPConnection(Ip_Address, Port);               
                _tcpCreated = true;
            }
        }

        /// <summary>
        /// A simple switch with a switchType parameter.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="input"></param>
        /// <param name="switchType"></param>
        public void SingleSwitch(ushort output, ushort input, ushort switchType)
        {
            Arranger.Instance().SingleSwitch(output, input, switchType);
        }

        /// <summary>
        /// Basic Config Control
        /// Enabled via DEF File per input
        /// "enablebasicedidsetting": true,
        /// </summary>
        /// <param name="format"></param>
        /// <param name="output"></param>
        public void SetFastConfig(ushort aspect, ushort format, ushort output)
        {
            Arranger.Instance().SetFastConfig(aspect, format, output);
        }

        /// <summary>
        /// SyncScale Config Control
        /// Enabled via DEF File per input
        /// "enablesyncscalesetting": true
        /// </summary>
        /// <param name="format"></param>
        /// <param name="output"></param>
        public void SetSyncScaleConfig(ushort format, ushort output)
        {
            Arranger.Instance().SetSyncScaleConfig(format, output);
        }

        /// <summary>
        /// OpenCloseEdid Config Control
        /// Enabled via DEF File per input
        /// "enableopencloseedidoption": true
        /// </summary>
        /// <param name="output"></param>
        public void SetSyncConfig(ushort output)
        {
            Arranger.Instance().SetSyncConfig(output);
        }

        /// <summary>
        /// HDMI Display Mode Control
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="output"></param>
        public void SetHdmiConfig(ushort mode, ushort output)
        {
            Arranger.Instance().SetHdmiConfig(mode, output);
        }

        /// <summary>
        /// AA__SerialWrite, BB__SerialRead, CC__ContactControl
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="id"></param>
        /// <param name="data"></param>
        public void SendSerialData(string direction, UInt16 id, string data)
        {
            Arranger.Instance().SendSerialData(direction, id, data);
        }

        /// <summary>
        /// AA__IrSend, BB_IrRead
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="id"></param>
        /// <param name="data"></param>
        public void SendIRData(string direction, UInt16 id, string data)
        {
            Arranger.Instance().SendIRData(direction, id, data);
        }

        /// <summary>
        /// Load Preset by Name
        /// </summary>
        /// <param name="presetName"></param>
        public void LoadPreset(string presetName)
        {
            Arranger.Instance().LoadPreset(presetName);
        }

        /// <summary>
        /// Send CEC Command
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cmd"></param>
        public void SendCEC(ushort id, string cmd)
        {
            Arranger.Instance().SendCEC(id, cmd);
        }

        /// <summary>
        /// Enter your custom command as it appears in the SDK
        /// </summary>
        /// <param name="cmd"></param>
        public void CustomCommand(string cmd)
        {
            Arranger.Instance().CustomCommand(cmd);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool _disposed;
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // After the first call, later calls do nothing. The handlers leave the shared Arranger,
            // which lives on.
            if (!_disposed)
            {
                _disposed = true;
                Arranger.Instance().ConfigurationStatus -= ArrangerComms_ConfigurationStatus;
                Arranger.Instance().ConnectionStatus -= ArrangerComms_ConnectionStatus;
                Arranger.Instance().InputAdded -= ArrangerComms_InputAdded;
                Arranger.Instance().OutputAdded -= ArrangerComms_OutputAdded;
                Arranger.Instance().SwitchFeedback -= ArrangerComms_SwitchFeedback;
                Arranger.Instance().InputHotplug -= ArrangerComms_InputHotplug;
                Arranger.Instance().OutputHotplug -= ArrangerComms_OutputHotplug;
                Arranger.Instance().InputOnlineState -= ArrangerComms_InputOnlineState;
                Arranger.Instance().OutputOnlineState -= ArrangerComms_OutputOnlineState;
                Arranger.Instance().SerialDataFeedback -= ArrangerComms_SerialDataFeedback;
            }
        }

        #endregion

        #region Driver Properties

        public void SetDriverPath(string driverPath)
        {
            // The path is set on the shared Arranger and applies to every instance.
            Arranger.Instance().DriverPath = driverPath;
        }

        #endregion

    } // End Class
} // End Namespace
