/*
 * Drives a networked AV switcher over one TCP command link, turning numbered input and output
 * requests into text commands built by a model object, and raising events with the results.
 * SetModel must run first, because CreateTCPConnection, device discovery and nearly every command
 * method read _model. CreateTCPConnection then opens the link and registers the repeating matrix
 * polls. On connect, the device list reply fills the TX (input) and RX (output) tables and queries
 * each device's status; if the list is consistent, it also queries USB types and adds per-output
 * volume and mute polls. Switch, mute and notify paths all end in the SimplPlusEvent feedback
 * events, per-output video settings are saved to a DataStore on every change, and an HTTP route
 * hands web requests to webview and API handlers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.WebScripting;

using Janus.CWS;
using Janus.Debug;
using Janus.ThreadSafe;
using Janus.Persist;
using Janus.Poller;
using Janus.MessageHandler;
using Janus.Utils;

using Janus.Comms;
using SimplPlusEvent = Janus.Crestron.Liberty.IPEX6000.SimplPlusEvent;
using VideoSettings = Janus.Crestron.Liberty.IPEX6000.VideoSettings;

using Newtonsoft.Json;


namespace Janus.Crestron.Liberty.IPEX_Series
{
    /// <summary>
    /// What a switcher driver routes, as the switch types SingleSwitch takes; audio goes as the
    /// two audio switches.
    /// </summary>
    public enum eRouteType
    {
        /// <summary>
        /// AudioLeft (1) lands on the analog-audio case of SingleSwitch and AudioRight (2) on the
        /// digital-audio case, because the numbers equal ANALOG_AUDIO and DIGITAL_AUDIO; VideoOnly
        /// (3) equals VIDEO.
        /// </summary>
        AudioLeft = 1,
        AudioRight = 2,
        VideoOnly = 3
    }

    /// <summary>
    /// One instance holds the TCP link, the device tables, the per-output settings and the CWS
    /// route. Instance() hands out a shared one, but each instance built with new registers its own
    /// CWS path and reloads the stored settings.
    /// </summary>
    public class Arranger : IDisposable, IJanusCws
    {
        /// <summary>
        /// IPEX5100_32x32_IP is declared with the value of IPEX5100, so both names pick the same
        /// entry in MODELS and print as the same value.
        /// </summary>
        public enum ModelID
        {
            IPEX6000,
            IPEX5100,
            // The names the switcher drivers give their models.
            IPEX5100_32x32_IP = IPEX5100,
            VMA2100_VMA3000
        }

        /// <summary>
        /// A single static logger shared by every instance; its name comes from the class's full
        /// type name.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Arranger).FullName);

        /// <summary>
        /// Set in the constructor; RegisterCws on it returns the path that both request handlers
        /// and HandleCwsContext use to strip the prefix off incoming URLs.
        /// </summary>
        private Janus.CWS.JanusCwsHelper _jcws = null;
        private string _cwsPath = null;
        private Boolean _disposed;
        private string _selectedSite = "";
        private WebviewRequestHandler _webviewRequestHandler = null;
        private ApiRequestHandler _apiRequestHandler = null;
        private Janus.Poller.Poller _poller = null;

        /// <summary>
        /// Both are set only by SetModel. Until it runs, _model is null, and any method that reads
        /// a model feature flag or builds a model command throws NullReferenceException.
        /// </summary>
        private ModelID _modelType;
        private Model_Base _model;
        private int _pollState = 0;
        public int limitPoll = 0;

        public string SelectedSite
        {
            get { return _selectedSite; }
        }
        
        public string IntegrationID { get; set; }

        /// <summary>
        /// Write-only property that forwards to the webview handler made in the constructor, so it
        /// can be set at any time after construction.
        /// </summary>
        public string DriverPath
        {
            set { _webviewRequestHandler.DriverPath = value; }
        }

        public string CwsPath
        {
            get { return _cwsPath; }
        }
        /// <summary>
        /// These strings go into OutputSetting.VideoMode through SetFastConfig, SetSyncScaleConfig
        /// and SetSyncConfig, and the model receives them with the setting when it builds a video
        /// switch command.
        /// </summary>
        public const string VIDEO_MODE_FAST = "fast";
        public const string VIDEO_MODE_SYNC_SCALE = "sync_scale";
        public const string VIDEO_MODE_SYNC = "sync";

        public const string ASPECT_KEEP = "";
        public const string ASPECT_STRETCH = "stretch";
        public const string ASPECT_CROP = "crop";
        /// <summary>
        /// SetFastConfig maps its 1-based aspect number onto this array: 1 gives ASPECT_KEEP, 2
        /// ASPECT_STRETCH and 3 ASPECT_CROP. Any other number falls outside the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string[] ASPECTS = { ASPECT_KEEP, ASPECT_STRETCH, ASPECT_CROP };

        /// <summary>
        /// Used only by SingleSwitch: an analog audio join sets the decoder's analog output and its
        /// HDMI audio source from "analog", while a digital join sets the analog output from
        /// "hdmi_2", the same text as HDMI_MODE_DOWNMIX.
        /// </summary>
        private const string DECODER_ANALOG_FROM_ANALOG = "analog";
        private const string DECODER_ANALOG_FROM_HDMI = "hdmi_2";
        private const string DECODER_HDMI_FROM_ANALOG = "analog";

        /// <summary>
        /// SetHdmiConfig takes a 1-based mode number into HDMI_MODES in this order: 1 sync, 2
        /// downmix, 3 multichannel. SingleSwitch later sends the stored text as the decoder's HDMI
        /// audio source on a digital audio switch.
        /// </summary>
        public const string HDMI_MODE_SYNC = "hdmi_sync";
        public const string HDMI_MODE_DOWNMIX = "hdmi_2";
        public const string HDMI_MODE_MULTICHANNEL = "hdmi";

        private const int CONNECT_TIMEOUT_TIME = 15000;
        /// <summary>
        /// Switch type numbers shared by SingleSwitch's switch, the third value of every
        /// SwitchFeedback event and the public *SwitchType properties. USB_EXT (5) is reached only
        /// through SingleSwitch and the feedback paths.
        /// </summary>
        private const int ANALOG_AUDIO = 1;
        private const int DIGITAL_AUDIO = 2;
        private const int VIDEO = 3;
        private const int USB = 4;
        private const int USB_EXT = 5;

        /// <summary>
        /// Values for the audio_source text command: the encoder set goes to TX devices through
        /// SendEncoderAudioSource, the decoder set goes to RX devices through
        /// SendDecoderAudioSource.
        /// </summary>
        public static string ENCODER_AUDIOSOURCE_HDMI = Arranger.HDMI_MODE_MULTICHANNEL;
        public static string ENCODER_AUDIOSOURCE_AUTO = "auto";
        public static string ENCODER_AUDIOSOURCE_ANALOG = "analog";

        public static string DECODER_AUDIOSOURCE_HDMI_SYNC = Arranger.HDMI_MODE_SYNC;
        public static string DECODER_AUDIOSOURCE_HDMI_DOWNMIX = Arranger.HDMI_MODE_DOWNMIX;
        public static string DECODER_AUDIOSOURCE_HDMI_MULTICHANNEL = Arranger.HDMI_MODE_MULTICHANNEL;
        public static string DECODER_AUDIOSOURCE_ANALOG = Arranger.DECODER_ANALOG_FROM_ANALOG;


        private string[] HDMI_MODES = { HDMI_MODE_SYNC, HDMI_MODE_DOWNMIX, HDMI_MODE_MULTICHANNEL };

        /// <summary>
        /// SetModel creates the type found here with its parameterless constructor through
        /// Activator.CreateInstance. Both IPEX5100 names resolve to Model_IPEX5100 because they
        /// share one enum value.
        /// </summary>
        private static readonly Dictionary<ModelID, Type> MODELS = new Dictionary<ModelID, Type>()
        {
            {Arranger.ModelID.IPEX5100, typeof(Model_IPEX5100)},
            {Arranger.ModelID.IPEX6000, typeof(Model_IPEX6000)},
        };

        /// <summary>
        /// Handed to TCPSocketClient.Initialise as the buffer size on each new connection.
        /// </summary>
        int _ipBufferSize = 32000;
        
        /// <summary>
        /// Device tables keyed by the input (TX) or output (RX) number that every public command
        /// takes. _handleGetDevices adds or overwrites entries, but nothing in this class removes
        /// them, so a later discovery keeps devices that have since left the list.
        /// </summary>
        public TSDictionary<ushort, RxDevice> _rxDevices = new TSDictionary<ushort, RxDevice>();
        private TSDictionary<ushort, TxDevice> _txDevices = new TSDictionary<ushort, TxDevice>();
        /// <summary>
        /// Video and HDMI settings per output number. _loadDataFromStore replaces the whole
        /// dictionary object, and every setter saves the full dictionary as JSON after changing one
        /// entry.
        /// </summary>
        public TSDictionary<ushort, OutputSetting> _matrixSettings = new TSDictionary<ushort, OutputSetting>();

        public delegate void Digital_TwoIntParamDelegate(ushort value, ushort value2);
        /// <summary>
        /// Within this class the only reader is Dispose, which skips disposal while this is set.
        /// </summary>
        public Digital_TwoIntParamDelegate ConnStatusCallbackFn { get; set; }

        public delegate void AuthenticationDelegate(Boolean state, string message);
        public AuthenticationDelegate AuthenticationState { get; set; }
        public event EventHandler<OutputVolumeAttributesEventArgs> OutputVolumeChanged;

        /// <summary>
        /// Exposes the current model object to other types in the assembly; null before SetModel.
        /// </summary>
        internal Model_Base Features { get { return _model; } }
        
        /// <summary>
        /// Registration with the CWS helper comes first, because both request handlers need the
        /// returned path. Stored matrix settings are loaded last, so outputs configured in an
        /// earlier run keep their settings before any device is discovered.
        /// </summary>
        public Arranger()
        {
            IntegrationID = "Arranger";

            _jcws = Janus.CWS.JanusCwsHelper.Get;
            _cwsPath = _jcws.RegisterCws(this);
            
            SendConnStatus("DISCONNECTED", 0);

            _apiRequestHandler = new ApiRequestHandler(DBG, _cwsPath, this);
            _webviewRequestHandler = new WebviewRequestHandler(DBG, _cwsPath);
            
            _loadDataFromStore();
        }

        /// <summary>
        /// Must be called before CreateTCPConnection. Each call builds a fresh model object and
        /// drops the old one. A ModelID with no entry in MODELS makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public void SetModel(ModelID model)
        {
            _modelType = model;
            DBG.d("Model selected: " + model + " (" + _modelType + ")");
            _model = (Model_Base)Activator.CreateInstance(MODELS[_modelType]);
        }

        /// <summary>
        /// Runs one or more console commands split on ';'. Each command is split on single spaces,
        /// so arguments are positional and each one must be a single word. A missing argument
        /// throws IndexOutOfRangeException and a non-numeric one throws FormatException from
        /// UInt16.Parse, which stops the remaining commands.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmdString)
        {
            string[] cmds = cmdString.ToString().Split(';');
            foreach (string cmd in cmds)
            {
                DBG.v(string.Format("ConsoleCommand {0}\r", cmd));
                string[] parts = cmd.Trim().Split(' ');
                // Any first word that contains "debug" in any case goes to the debug module with
                // all its words. Every other command name below is compared with exact case.
                if (parts[0].ToLower().Contains("debug"))
                {
                    Janus.Debug.Debug.ConsoleCommand(parts);
                }

                else if (parts[0] == "SetFastConfig")
                {
                    // Argument order is aspect, format, output, each 1-based as SetFastConfig
                    // expects.
                    SetFastConfig(UInt16.Parse(parts[1]),
                              UInt16.Parse(parts[2]), 
                              UInt16.Parse(parts[3]));
                }
                else if (parts[0] == "SetHdmiConfig")
                {
                    SetHdmiConfig(UInt16.Parse(parts[1]), UInt16.Parse(parts[2]));
                }
                else if (parts[0] == "SetSyncConfig")
                {
                    SetSyncConfig(UInt16.Parse(parts[1]));
                }
                else if (parts[0] == "SetSyncScaleConfig")
                {
                    SetSyncScaleConfig(UInt16.Parse(parts[1]), UInt16.Parse(parts[2]));
                }
                else if (parts[0] == "SendCEC")
                {
                    SendCEC(UInt16.Parse(parts[1]), parts[2]);
                }
                else if (parts[0] == "SendIRData")
                {
                    // Argument order is direction ("IN" or "OUT"), device number, data. The data
                    // is only the fourth word, so IR data with spaces in it cannot be sent from
                    // here.
                    SendIRData(parts[1], UInt16.Parse(parts[2]), parts[3]);
                }
                else if (parts[0] == "LoadPreset")
                {
                    LoadPreset(parts[1]);
                }
                else if (parts[0] == "SingleSwitch")
                {
                    // Argument order is output, input, switch type; for example "SingleSwitch 2 1
                    // 3" routes input 1 to output 2 as VIDEO.
                    SingleSwitch(UInt16.Parse(parts[1]), UInt16.Parse(parts[2]), UInt16.Parse(parts[3]));
                }
                else if (parts[0] == "SetResolutionConfig")
                {
                    SetResolutionConfig(UInt16.Parse(parts[1]), UInt16.Parse(parts[2]));
                }
                else if (parts[0] == "SendSerialData")
                {
                    SendSerialData(parts[1], UInt16.Parse(parts[2]), parts[3]);
                }
                else if (parts[0] == "GetResolutionConfig")
                {
                    // Logs the stored resolution of every output in _matrixSettings, including
                    // outputs loaded from the store that have not been discovered.
                    DBG.v(string.Format("GetResolutionConfig number {0}, \r", _matrixSettings.Count));
                    foreach (KeyValuePair<ushort, OutputSetting> entry in _matrixSettings)
                    {
                        ushort key = entry.Key;
                        OutputSetting outSetting = entry.Value;
                        DBG.v(string.Format("key {0}, {1}\r", key, outSetting.Resolution));
                    }
                }
                else if (parts[0] == "GetUSBType")
                {
                    // Logs the isUsbEx flag of every known device, which _handleGetDevicesUsbRex
                    // and _handleGetDevicesUsbLex set after discovery.
                    DBG.v(string.Format("_rxDevices number {0}, \r", _rxDevices.Count));
                    foreach (KeyValuePair<ushort, RxDevice> entry in _rxDevices)
                    {
                        ushort key = entry.Key;
                        var value = entry.Value;
                        DBG.v(string.Format("RX key {0}, {1}\r", key, value.isUsbEx));
                    }
                    DBG.v(string.Format("_txDevices number {0}, \r", _txDevices.Count));
                    foreach (KeyValuePair<ushort, TxDevice> entry in _txDevices)
                    {
                        ushort key = entry.Key;
                        var value = entry.Value;
                        DBG.v(string.Format("TX key {0}, {1}\r", key, value.isUsbEx));
                    }
                }
                else if (parts[0] == "GetTX")
                {
                    DBG.v(string.Format("_txDevices number {0}, \r", _txDevices.Count));
                    foreach (KeyValuePair<ushort, TxDevice> entry in _txDevices)
                    {
                        ushort key = entry.Key;
                        var value = entry.Value;
                        DBG.v(string.Format("TX key {0}, DeviceAlias {1} Name {2} Mac {3} isUsbEx {4}\r"
                                            , key, value.DeviceAlias, value.Name
                                            , value.Mac, value.isUsbEx));
                    }
                }
            }
        }

        /// <summary>
        /// Disposal runs only while ConnStatusCallbackFn is unset; with a callback assigned, the
        /// call just writes the log line.
        /// </summary>
        public void Dispose()
        {
            DBG.d("Arranger: Dispose");
            if (ConnStatusCallbackFn == null)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Closes the message handler before disposing the socket it was initialized with. The
        /// steps are the same whatever disposing is set to.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DBG.d("Dispose( " + disposing + " )");

            if (_msgHandler != null)
            {
                _msgHandler.CloseComms();
                _msgHandler.Dispose();
            }

            if (comms != null)
            {
                comms.Dispose();
            }

            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Comes from the current model; null until SetModel has run.
        /// </summary>
        public VideoSettings VideoSettings
        {
            get
            {
                if (_model != null)
                    return _model.GetVideoSettings();
                else
                    return null;
            }
        }


        static Arranger _arranger = null;
        /// <summary>
        /// Creates an Arranger on the first call and returns that same object on later calls. The
        /// public constructor still lets callers make other instances beside it.
        /// </summary>
        public static Arranger Instance()
        {
            if (_arranger == null)
            {
                _arranger = new Arranger();
            }
            return _arranger;
        }

        /// <summary>
        /// Both are created by CreateTCPConnection. Every command method sends through _msgHandler,
        /// so a command issued before a connection was set up throws NullReferenceException.
        /// </summary>
        CustomMessageHandler _msgHandler;
        TCPSocketClient comms;               // Object member of type TCPSocketClient


        /// <summary>
        /// Each event carries a SimplPlusEvent. Switch feedback holds the ushorts output, input and
        /// type. Mute, hotplug and online events hold index then 0 or 1. Added events hold the
        /// device name with its number, and serial feedback holds direction and data with the
        /// device number.
        /// </summary>
        public event EventHandler<SimplPlusEvent> ConfigurationStatus;
        public event EventHandler<SimplPlusEvent> ConnectionStatus;
        public event EventHandler<SimplPlusEvent> InputAdded;
        public event EventHandler<SimplPlusEvent> OutputAdded;
        public event EventHandler<SimplPlusEvent> SwitchFeedback;
        public event EventHandler<SimplPlusEvent> MuteFeedback;
        public event EventHandler<SimplPlusEvent> InputHotplug;
        public event EventHandler<SimplPlusEvent> OutputHotplug;
        public event EventHandler<SimplPlusEvent> InputOnlineState;
        public event EventHandler<SimplPlusEvent> OutputOnlineState;
        public event EventHandler<SimplPlusEvent> SerialDataFeedback;

        /// <summary>
        /// Tri-state: null until the first state change, true after a connect, false only after a
        /// disconnect that followed a connect.
        /// </summary>
        private bool? _connected = null;
        public bool? Connected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Public read-only access to the private switch type numbers, so callers can pass the
        /// right value to SingleSwitch.
        /// </summary>
        public static int AnalogAudioSwitchType
        {
            get { return ANALOG_AUDIO; }
        }
        public static int DigitalgAudioSwitchType
        {
            get { return DIGITAL_AUDIO; }
        }
        public static int VideoSwitchType
        {
            get { return VIDEO; }
        }

        public static int UsbSwitchType
        {
            get { return USB; }
        }

        /// <summary>
        /// The order matters. The old handler and socket are closed first, then the new socket is
        /// initialised, the state handler is attached before OpenComms so the first connect is
        /// seen, and InitializePoller runs last because it reads _model.NonAsync.
        /// </summary>
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            // A new, empty poller replaces the old one on every call, even when the address check
            // below fails. Poll items queued earlier are then no longer reached by SendNextPoll.
            _poller = new Janus.Poller.Poller();
            // An address that fails the IPv4 check ends the call after logging; any existing link
            // stays open.
            if (!IP.validateIPv4Address(Ip_Address))
            {
                DBG.e("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }
            DBG.i("CreateTCPConnection,  " + Ip_Address + " port = " + Port);

            // A link from an earlier call is closed before the new one is made.
            if (_msgHandler != null)
            {
                _msgHandler.CloseComms();
                _msgHandler.Dispose();
            }
            if (comms != null)
            {
                comms.Dispose();
            }

            comms = new TCPSocketClient();

            comms.Initialise(Ip_Address, Port, _ipBufferSize);           
            _msgHandler = new CustomMessageHandler(this);

            _msgHandler.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
            _msgHandler.Initialize(comms);
            _msgHandler.OpenComms();
            InitializePoller();
                      
        }
        /// <summary>
        /// Only the edges are reported. A connect coming from null or false sets true, raises
        /// CONNECTED and starts discovery. A disconnect is raised only when the link was last true,
        /// so repeated disconnect states, or one before any connect, raise nothing.
        /// </summary>
        private void ConnectionStateChanged(int newState, int oldState)
        {
            if (newState == MessageHandlerBase.CONNECTED)
            {
                DBG.i("CONNECTED");
                if (_connected == null || (_connected.HasValue && _connected.Value == false))
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                    // Runs on every reconnect as well, so the device tables and their status
                    // queries are refreshed each time the link comes back.
                    _getDevices();
                }
            }
            else
            {
                DBG.i("DISCONNECTED");
                if (_connected != null && _connected.HasValue && _connected.Value == true)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        /// <summary>
        /// ConnectionStatus carries the text ("CONNECTED" or "DISCONNECTED") in the string list and
        /// 1 or 0 in the ushort list.
        /// </summary>
        private void SendConnStatus(string connStatus, ushort connState)
        {
            if (ConnectionStatus != null)
            {
                SimplPlusEvent ret = new SimplPlusEvent(
                    new List<string> { 
                        connStatus
                    },
                    new List<ushort> {
                        connState
                    }
                );
                ConnectionStatus(this, ret);
                
            }
        }

        /// <summary>
        /// Raises SwitchFeedback with the output, input and type as ushorts. The parsers below pass
        /// input 0 when no TX is routed to that output.
        /// </summary>
        private void SendSwitchFeedback(ushort output, ushort input, ushort type)
        {
            if (SwitchFeedback != null)
            {
                SimplPlusEvent ret = new SimplPlusEvent(
                    new List<ushort> { 
                        output
                        , input
                        , type
                    }
                );
                DBG.v(string.Format("SendSwitchFeedback : Out {0}, In : {1}, type : {2}", output, input, type));
                SwitchFeedback(this, ret);
                
            }
        }

        /// <summary>
        /// The type here is the mute state, 1 for muted and 0 for not.
        /// </summary>
        private void SendMuteFeedback(ushort output, ushort type)
        {
            if (MuteFeedback != null)
            {
                SimplPlusEvent ret = new SimplPlusEvent(
                    new List<ushort> { 
                        output
                        , type
                    }
                );
                DBG.v(string.Format("MuteFeedback : Out {0},  type : {1}", output, type));
                MuteFeedback(this, ret);
                
            }
        }

        /// <summary>
        /// Direction is "IN" for a TX device and "OUT" for an RX device, as set by
        /// handleNotifySerial.
        /// </summary>
        private void SendSerialDataFeedback(string direction, ushort id, string msg)
        {
            if (SerialDataFeedback != null)
            {
                SimplPlusEvent ret = new SimplPlusEvent(
                    new List<string> { 
                        direction
                        , msg
                    },
                    new List<ushort> {
                        id
                    }
                );
                
                SerialDataFeedback(this, ret);
                
            }
        }

        /// <summary>
        /// Reads the JSON under key "_matrixSettings" in the "Liberty_Arranger" store. A missing or
        /// empty value keeps the empty dictionary, and a value that fails to deserialize is logged
        /// and also leaves it unchanged.
        /// </summary>
        private void _loadDataFromStore()
        {
            using (DataStore store = new DataStore("Liberty_Arranger"))
            {
                string strSetting;
                store.GetString("_matrixSettings", out strSetting);
                if (!string.IsNullOrEmpty(strSetting))
                {
                    try
                    {
                        _matrixSettings = JsonConvert.DeserializeObject<TSDictionary<ushort, OutputSetting>>(strSetting);
                    }
                    catch (Exception ex)
                    {
                        DBG.e("Could not DeserializeObject {0}", ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the whole dictionary as JSON under the same key _loadDataFromStore reads. The
        /// setters call it while holding the _matrixSettings lock, and a failure is logged and not
        /// thrown.
        /// </summary>
        private void _saveDataToStore()
        {
            using (DataStore store = new DataStore("Liberty_Arranger"))
            {
                try
                {
                    string strSetting = JsonConvert.SerializeObject(_matrixSettings);
                    store.SetString("_matrixSettings", strSetting);
                }
                catch (Exception ex)
                {
                    DBG.e("Could not _saveDataToStore {0}", ex.ToString());
                }
            }
        }


        /// <summary>
        /// Asks the model for the USB LEX device list command; the matching reply goes to
        /// _handleGetDevicesUsbLex, which flags TX devices. All three device list requests share
        /// the tag "GET_DEVICES_ALL".
        /// </summary>
        private void _getDevicesUSB_LEX()
        {
            string msg;
            _model.GetAllUSBLEXDevicesCmd(out msg);
            DBG.d("msg: " + msg);

            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {   @"get devices success([^\r]*)\r",_handleGetDevicesUsbLex }
            };
            _msgHandler.SendMessage(msg, "GET_DEVICES_ALL", resp);
        }

        /// <summary>
        /// Same request pattern as the LEX query, but the reply goes to _handleGetDevicesUsbRex,
        /// which flags RX devices.
        /// </summary>
        private void _getDevicesUSB_REX()
        {
            string msg;
            _model.GetAllUSBREXDevicesCmd(out msg);
            DBG.d("msg: " + msg);

            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {   @"get devices success([^\r]*)\r",_handleGetDevicesUsbRex }
            };
            _msgHandler.SendMessage(msg, "GET_DEVICES_ALL", resp);
        }
        /// <summary>
        /// Starts discovery when the link connects. The reply that matches "get devices success" is
        /// passed to _handleGetDevices, which fills both device tables.
        /// </summary>
        private void _getDevices()
        {
            string msg;
            _model.GetAllDevicesCmd(out msg);
            DBG.d("msg: " + msg);
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {   @"get devices success([^\r]*)\r",_handleGetDevices }
            };
            _msgHandler.SendMessage(msg, "GET_DEVICES_ALL", resp);
        }

        /// <summary>
        /// Same parsing as handleGetStatus, but every routed pair is reported with type USB_EXT.
        /// </summary>
        private void handleGetStatusUSB_EXT(string data)
        {
            var matrixJson = data.Replace("get matrix success ", "");
            DBG.v("handleGetStatusUSB_EXT: " + data);
            var matrix = matrixJson.Trim(new char[] { '{', '}' });
            // An empty matrix ("{}") gives no pairs.
            var pairs = matrix.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                Console.WriteLine("pair: " + pair);
                var rxTx = pair.Split(new char[] { ':' });
                string rx = rxTx[0].Trim(new char[] { '"', ' ' });
                string tx = rxTx[1].Trim(new char[] { '"', ' ' });
                Console.WriteLine("TX: " + tx + ", RX: " + rx);
                Match rxMatch = System.Text.RegularExpressions.Regex.Match(rx, @"RX(\d+)", RegexOptions.IgnoreCase);
                if (rxMatch.Success)
                {
                    ushort rxIndex = ushort.Parse(rxMatch.Groups[1].Value);
                    ushort txIndex = 0;
                    Match txMatch = System.Text.RegularExpressions.Regex.Match(tx, @"TX(\d+)", RegexOptions.IgnoreCase);
                    if (txMatch.Success)
                    {
                        txIndex = ushort.Parse(txMatch.Groups[1].Value);
                    }
                    SendSwitchFeedback(rxIndex, txIndex, USB_EXT);
                }
            }
        }

        /// <summary>
        /// Takes a matrix reply, drops the "get matrix success " prefix and the outer braces, and
        /// splits the rest on commas into "RX:TX" pairs. For example, the pair "RX1":"TX2" gives rx
        /// RX1 and tx TX2, which raises feedback (1, 2, type). A tx without a TX number, such as
        /// null, reports input 0, and a pair whose left side has no RX number is skipped.
        /// </summary>
        private void handleGetStatus(string data, string mode)
        {
            var matrixJson = data.Replace("get matrix success ", "");
            DBG.v("handleGetStatus: " + data);
            var matrix = matrixJson.Trim(new char[] { '{', '}' });
            // An empty matrix ("{}") gives no pairs.
            var pairs = matrix.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                Console.WriteLine("pair: " + pair);
                var rxTx = pair.Split(new char[] { ':' });
                string rx = rxTx[0].Trim(new char[] { '"', ' ' });
                string tx = rxTx[1].Trim(new char[] { '"', ' ' });
                Console.WriteLine("TX: " + tx + ", RX: " + rx);
                Match rxMatch = System.Text.RegularExpressions.Regex.Match(rx, @"RX(\d+)", RegexOptions.IgnoreCase);
                if (rxMatch.Success)
                {
                    ushort rxIndex = ushort.Parse(rxMatch.Groups[1].Value);
                    ushort txIndex = 0;
                    Match txMatch = System.Text.RegularExpressions.Regex.Match(tx, @"TX(\d+)", RegexOptions.IgnoreCase);
                    if (txMatch.Success)
                    {
                        txIndex = ushort.Parse(txMatch.Groups[1].Value);
                    }
                    // Only "audio", "usb" and "video" raise feedback; audio is reported as
                    // ANALOG_AUDIO, and any other mode text parses the reply but raises nothing.
                    if (mode == "audio")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, ANALOG_AUDIO);
                    }
                    else if (mode == "usb")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, USB);
                    }
                    else if (mode == "video")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, VIDEO);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the output number from the tag and the level from the reply. For example, tag
        /// "GetVolume_3" with data "... success 40" updates output 3's volume object to 40. If
        /// either pattern fails to match, nothing changes.
        /// </summary>
        public void handleVolumeRequest(string tag, string data)
        {
            DBG.v("handleVolumeRequest data : " + data);
            DBG.v("handleVolumeRequest tag: " + tag );
            var levelmatch = Regex.Match(data, @"success (\d+)");
            var idmatch = Regex.Match(tag, @"GetVolume_(\d+)");
            if (levelmatch.Success && idmatch.Success)
            {
                ushort id = ushort.Parse(idmatch.Groups[1].Value);
                ushort level = ushort.Parse(levelmatch.Groups[1].Value);
                var rx = _rxDevices[id];
                rx.volume.UpdateLevelToActualValue(level);
            }
        }

        /// <summary>
        /// These four wrappers are the reply handlers for the matrix polls set up in
        /// InitializePoller, one per matrix kind.
        /// </summary>
        private void _handleNonAsyncAudio(string data)
        {
            DBG.v("_handleNonAsyncAudio: " + data);
            handleGetStatus(data, "audio");
        }

        private void _handleNonAsyncVideo(string data)
        {
            DBG.v("_handleNonAsyncVideo: " + data);
            handleGetStatus(data, "video");
        }

        private void _handleNonAsyncUsb(string data)
        {
            DBG.v("_handleNonAsyncUsb: " + data);
            handleGetStatus(data, "usb");
        }

        private void _handleNonAsyncUsbExt(string data)
        {
            DBG.v("_handleNonAsyncUsbExt: " + data);
            handleGetStatusUSB_EXT(data);
        }

        /// <summary>
        /// Handler for replies that need no processing. It only logs, so commands tied to it have
        /// no effect here beyond the log line.
        /// </summary>
        private void _handleDefault(string data)
        {
            DBG.v("_handleDefault: " + data);
        }

        /// <summary>
        /// Raised for discovery results here, and also handed to the model's ProcessDeviceList so
        /// the model can report its own configuration messages.
        /// </summary>
        private void _sendConfigurationFeedback(string status)
        {
            if (ConfigurationStatus != null)
            {
              ConfigurationStatus(this, new SimplPlusEvent(
                new List<string> { status }));

            }
        }

        /// <summary>
        /// Parses the reply as a JSON object of alias to MAC. Each alias of the form
        /// RX&lt;n&gt;_&lt;word&gt;, for example "RX3_a1", marks output 3 as a USB extender device
        /// if that output is already known. Aliases that don't fit, and numbers not in the table,
        /// are skipped.
        /// </summary>
        private void _handleGetDevicesUsbRex(string data)
        {
            Dictionary<string, string> jsonTable = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
            foreach (KeyValuePair<string, string> entry in jsonTable)
            {
                DBG.d(string.Format("{0} : {1}", entry.Key, entry.Value));

                string alias = entry.Key;
                string mac = entry.Value;
                DBG.v(string.Format("Alias: {0}, Mac : {1}", alias, mac));
                //
                // Extract RX<x> / TX<x> from the alias
                //
                Match rxMatch = Regex.Match(alias, @"RX(\d+)_([a-zA-Z0-9]+)");
                if (rxMatch.Success)
                {
                    var idData = rxMatch.Groups[1].Value;
                    ushort index = UInt16.Parse(idData);
                    if (_rxDevices.ContainsKey(index))
                    {
                        _rxDevices[index].isUsbEx = true;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Mirror of _handleGetDevicesUsbRex for inputs: an alias such as "TX2_b4" marks input 2 as
        /// a USB extender device. These flags decide between the USB and USB extender switch
        /// commands later.
        /// </summary>
        private void _handleGetDevicesUsbLex(string data)
        {
            Dictionary<string, string> jsonTable = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
            foreach (KeyValuePair<string, string> entry in jsonTable)
            {
                DBG.d(string.Format("{0} : {1}", entry.Key, entry.Value));

                string alias = entry.Key;
                string mac = entry.Value;
                DBG.v(string.Format("Alias: {0}, Mac : {1}", alias, mac));
                //
                // Extract RX<x> / TX<x> from the alias
                //
                Match rxMatch = Regex.Match(alias, @"TX(\d+)_([a-zA-Z0-9]+)");
                if (rxMatch.Success)
                {
                    var idData = rxMatch.Groups[1].Value;
                    ushort index = UInt16.Parse(idData);
                    if (_txDevices.ContainsKey(index))
                    {
                        _txDevices[index].isUsbEx = true;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Handles the device list reply. The model parses it into new TX and RX maps and reports
        /// whether it found a mismatch. Each device is stored, its status is queried and an Added
        /// event is raised. The USB type queries and volume polling start only when there is no
        /// mismatch and both tables have entries.
        /// </summary>
        private void _handleGetDevices(string data)
        {
            bool mismatch = false;
            var tDevices = new Dictionary<ushort, TxDevice>();
            var rDevices = new Dictionary<ushort, RxDevice>();

            DBG.d("_handleGetDevices " + data);

            // The out dictionaries made above are replaced by the ones the model returns.
            mismatch = _model.ProcessDeviceList(data, _sendConfigurationFeedback, out tDevices, out rDevices);

            foreach (KeyValuePair<ushort, TxDevice> entry in tDevices)
            {
                ushort index = entry.Key;
                TxDevice dev = entry.Value;
                // Overwrites any earlier device with the same input number, for example after a
                // reconnect.
                _txDevices[index] = dev;
                // Asks for online status and video source presence, which come back as
                // InputOnlineState and InputHotplug events.
                _getStatus(dev.DeviceAlias);
                _getVideoStatus(dev.DeviceAlias);
                if (InputAdded != null)
                {
                    InputAdded(this,
                        new SimplPlusEvent(
                                        new List<string> 
                                        { dev.Name },
                                        new List<ushort> 
                                        { index }
                                        )
                    );
                }
                else
                {
                    DBG.v("AliasExtractInDelegate is null");
                }
                
            }

            foreach (KeyValuePair<ushort, RxDevice> entry in rDevices)
            {
                ushort index = entry.Key;
                RxDevice dev = entry.Value;
                _rxDevices[index] = dev;
                // For outputs, the second query is display status, which comes back as an
                // OutputHotplug event.
                _getStatus(dev.DeviceAlias);
                _getDisplayStatus(dev.DeviceAlias);
                // Settings are kept per output, so each output without any gets the default.
                if (!_matrixSettings.ContainsKey(index))
                {
                    // An output with no stored setting gets fast mode, aspect 1 (ASPECT_KEEP) and
                    // the first fast format. If the model lacks FastConfigFeature nothing is
                    // stored, and video switches to that output are refused with a warning in
                    // _setVideoInput.
                    SetFastConfig(1, 1, index);
                }
                // Gives the RX device a reference back to this instance.
                dev.Parent = this;
                if (OutputAdded != null)
                {

                    OutputAdded(this,
                       new SimplPlusEvent(
                                       new List<string> 
                                        { dev.Name },
                                       new List<ushort> 
                                        { index }
                                       )
                    );

                }
                else
                {
                    DBG.v("AliasExtractOutDelegate is null");
                }             
            }

            // With a mismatch, no summary is raised here; any message about it comes from the
            // model through the feedback callback.
            if (!mismatch)
            {
                // Counts the full tables, so devices left from an earlier discovery are included
                // in the numbers.
                if (_txDevices.Count > 0 && _rxDevices.Count > 0)
                {
                    _sendConfigurationFeedback(
                        string.Format("Configuration Correct! TX Count : {0}, RX Count : {1}",
                            _txDevices.Count, _rxDevices.Count));
                    _getDevicesUSB_LEX();
                    _getDevicesUSB_REX();
                    // Adds volume and mute polls for every RX device each time discovery succeeds.
                    AddVolumetoPoller();
                }
                else
                {
                    _sendConfigurationFeedback(
                        "No Devices found.");
                }
            }
        }

        /// <summary>
        /// Sends the status query once now. The reply counts as online when its text contains
        /// "success". For NonAsync models with a poller, the same query is also added as a
        /// repeating low-priority poll under the tag "GET_STATUS_&lt;name&gt;".
        /// </summary>
        private void _getStatus(string name)
        {
            string msg;
            _model.GetStatusCmd(name, out msg);
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {   @"get status([^\r]*)\r",(data) => {
                    DBG.v("received status: " + data);
                    _sendOnlineFeedback(name, data.Contains("success"));
                }
                }
            };
            _msgHandler.SendMessage(msg, "GET_STATUS_" + name, resp);
            if (_poller != null && _model.NonAsync)
            {
                var item = new MessageItem(msg, "GET_STATUS_" + name) { ResponseExpectedWithFunction = resp };
                _poller.Add(item, "GET_STATUS_" + name, Janus.Poller.Poller.PRIORITY_LOW, Janus.Poller.Poller.POLL_REPEAT);
            }
        }

        /// <summary>
        /// Queries one RX device's display connection. Only a reply containing "success true"
        /// counts as connected, and the result goes out through OutputHotplug.
        /// </summary>
        private void _getDisplayStatus(string name)
        {
            string msg;
            _model.GetDisplayStatusCmd(name, out msg);
            DBG.v("msg: " + msg);
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {   @"get display_status([^\r]*)\r",(data) => {
                    DBG.v("received display status: " + data);
                    _sendDisplayStatusFeedback(name, data.Contains("success true"));
                }
                }
            };
            _msgHandler.SendMessage(msg, "GET_DISPLAY_STATUS_" + name, resp);
        }

        /// <summary>
        /// Queries one TX device's video source presence. Only a reply containing "success true"
        /// counts as present, and the result goes out through InputHotplug.
        /// </summary>
        private void _getVideoStatus(string name)
        {
            string msg;
            _model.GetVideoStatusCmd(name, out msg);
            DBG.v("msg: " + msg);
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {   @"get video_status([^\r]*)\r",(data) => {
                    DBG.v("received video status: " + data);
                    _sendVideoSourceFeedback(name, data.Contains("success true"));
                }
                }
            };
            _msgHandler.SendMessage(msg, "GET_VIDEO_STATUS_" + name, resp);
        }

        /// <summary>
        /// Raises OutputVolumeChanged with the output's percent, analog and native levels, all read
        /// from its volume object. An unknown output, or no subscriber, does nothing.
        /// </summary>
        internal void feedbackOutputVolume(ushort output)
        {
            DBG.i(string.Format("feedbackOutputVolume : {0}", output));
            if (_rxDevices.ContainsKey(output) && OutputVolumeChanged != null)
            {
                var device = _rxDevices[output];
                var attributes = new OutputVolumeAttributesEventArgs(output, (ushort)device.volume.PercentLevel, 
                                       (ushort)device.volume.AnalogLevel, (ushort)device.volume.Level);
                OutputVolumeChanged(this, attributes);
            }
        }

        /// <summary>
        /// Sets an output to fast mode with a 1-based aspect and format. For example, aspect 2 and
        /// format 3 store ASPECT_STRETCH and FastVideoFormats[2]. An aspect of 0 indexes -1 and
        /// throws. Does nothing unless the model has FastConfigFeature.
        /// </summary>
        public void SetFastConfig(ushort aspect, ushort format, ushort output)
        {
            DBG.i(string.Format("SetFastConfig - aspect : {0}, format : {1}, output: {2}", aspect, format, output));

            if (_model.FastConfigFeature)
            {
                // The lock from Acquire is held until the using block ends, so reading, changing
                // and saving the entry happen as one step against other setters.
                using (_matrixSettings.Acquire())
                {
                    OutputSetting setting;

                    if (!_matrixSettings.TryGetValue(output, out setting))
                    {
                        setting = new OutputSetting();
                    }
                    setting.VideoMode = VIDEO_MODE_FAST;
                    setting.Aspect = ASPECTS[aspect - 1];
                    setting.Format = _model.FastVideoFormats[format - 1];
                    _matrixSettings[output] = setting;

                    _saveDataToStore();
                }
            }
        }

        /// <summary>
        /// Stores sync-scale mode and the 1-based format from SyncScaleVideoFormats for the output,
        /// keeping any aspect and HDMI mode already stored; only when the model has
        /// SyncScaleFeature.
        /// </summary>
        public void SetSyncScaleConfig(ushort format, ushort output)
        {
            if (_model.SyncScaleFeature)
            {
                using (_matrixSettings.Acquire())
                {
                    OutputSetting setting;
                    if (!_matrixSettings.TryGetValue(output, out setting))
                    {
                        setting = new OutputSetting();
                    }
                    setting.VideoMode = VIDEO_MODE_SYNC_SCALE;
                    setting.Format = _model.SyncScaleVideoFormats[format - 1];
                    _matrixSettings[output] = setting;
                    _saveDataToStore();
                }
            }
        }

        /// <summary>
        /// Stores sync mode for the output with no model feature check. Other fields already in the
        /// setting, such as format or aspect, are kept as they are.
        /// </summary>
        public void SetSyncConfig(ushort output)
        {
            DBG.d("sync mode output " + output);
            using (_matrixSettings.Acquire())
            {
                OutputSetting setting;
                if (!_matrixSettings.TryGetValue(output, out setting))
                {
                    setting = new OutputSetting();
                }
                setting.VideoMode = VIDEO_MODE_SYNC;
                _matrixSettings[output] = setting;
                _saveDataToStore();
            }
        }
        /// <summary>
        /// Stores the HDMI audio mode (1 sync, 2 downmix, 3 multichannel) with no model feature
        /// check. 0 or anything above 3 throws IndexOutOfRangeException from HDMI_MODES.
        /// </summary>
        public void SetHdmiConfig(ushort mode, ushort output)
        {
            using (_matrixSettings.Acquire())
            {
                OutputSetting setting;
                if (!_matrixSettings.TryGetValue(output, out setting))
                {
                    setting = new OutputSetting();
                }
                setting.HdmiMode = HDMI_MODES[mode - 1];
                _matrixSettings[output] = setting;
                _saveDataToStore();
            }

        }

        /// <summary>
        /// Looks the mode number up in the model's Resolutions table. An unknown mode changes
        /// nothing, and for an output without settings it also creates no entry. Only runs when the
        /// model has ResolutionSetFeature.
        /// </summary>
        public void SetResolutionConfig(ushort mode, ushort output)
        {
            if (_model.ResolutionSetFeature)
            {
                using (_matrixSettings.Acquire())
                {
                    OutputSetting setting;
                    DBG.i(string.Format("SetResolutionConfig - mode : {0} output : {1}", mode, output));

                    if (!_matrixSettings.TryGetValue(output, out setting))
                    {
                        setting = new OutputSetting();

                        if (_model.Resolutions.ContainsKey((int)mode))
                        {
                            setting.Resolution = _model.Resolutions[(int)mode];
                            _matrixSettings[output] = setting;
                            DBG.i(string.Format("SetResolutionConfig - _matrixSettings[output] : {0}",
                                _matrixSettings[output].Resolution));

                            _saveDataToStore();
                        }

                    }
                    else if (_model.Resolutions.ContainsKey((int)mode))
                    {
                        _matrixSettings[output].Resolution = _model.Resolutions[(int)mode];
                        DBG.i(string.Format("SetResolutionConfig - _matrixSettings[output] : {0}",
                            _matrixSettings[output].Resolution));

                        _saveDataToStore();
                    }
                }

            }
        }

        /// <summary>
        /// An input number that isn't a known TX leaves name null, which sends the analog audio
        /// leave command and disconnects the output's audio, for example input 0. An unknown output
        /// sends nothing.
        /// </summary>
        private void _setAnalogAudioInput(ushort input, ushort output)
        {
            string name = null;
            if (_txDevices.ContainsKey(input))
            {
                TxDevice tx = _txDevices[input];
                name = tx.DeviceAlias;
            }
            if (_rxDevices.ContainsKey(output))
            {
                string msg;
                RxDevice rx = _rxDevices[output];
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"join [^\r]*\r",_handleDefault}
                };
                if (name != null)
                {
                    _model.GetAnalogAudioInputCmd(name, rx.DeviceAlias, out msg);
                }
                else
                {
                    _model.GetAnalogAudioLeaveCmd(rx.DeviceAlias, out msg);
                }
                _msgHandler.SendMessage(msg, "JOIN_AUDIO_A_" + output, resp);
                // Feedback is raised as soon as the command is queued, without waiting for the
                // device's reply.
                SendSwitchFeedback(output, input, ANALOG_AUDIO);
            }
        }

        /// <summary>
        /// Joins an output to an input's USB. Both devices must be plain USB (neither flagged
        /// isUsbEx), otherwise it logs and returns with no command and no feedback. An unknown
        /// input sends the USB leave command.
        /// </summary>
        private void _setUsbInput(ushort input, ushort output)
        {
            string name = null;
            if (_txDevices.ContainsKey(input))
            {
                TxDevice tx = _txDevices[input];
                name = tx.DeviceAlias;
            }
            if (_rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                string msg;
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"join [^\r]*\r",_handleDefault}
                };
                if (name != null)
                {                                       
                    // name is set only when the input exists, so the table lookup here always
                    // finds the entry.
                    if (!rx.isUsbEx && !_txDevices[input].isUsbEx)
                    {
                        _model.GetUSBSwitchCmd(name, rx.DeviceAlias, out msg);
                    }
                    else
                    {
                        DBG.e("INVALID USB TYPE");
                        return;
                    }
                }
                else
                {
                    _model.GetUSBLeaveCmd(rx.DeviceAlias, out msg);
                }
                _msgHandler.SendMessage(msg, "JOIN_USB_" + output, resp);
                SendSwitchFeedback(output, input, USB);
            }
        }

        /// <summary>
        /// The counterpart of _setUsbInput for USB extender devices. Here both ends must be flagged
        /// isUsbEx, and feedback uses the USB_EXT type.
        /// </summary>
        private void _setUsbExtInput(ushort input, ushort output)
        {
            string name = null;
            TxDevice tx;

            string msg = "";

            if (_txDevices.ContainsKey(input))
            {
                tx = _txDevices[input];
                name = tx.DeviceAlias;
            }
            if (_rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"join [^\r]*\r",_handleDefault}
                };
                if (name != null)
                {
                    if (rx.isUsbEx && _txDevices[input].isUsbEx)
                    {
                        _model.GetUSBEXTSwitchCmd(name, rx.DeviceAlias, out msg);
                    }
                    else
                    {
                        DBG.e("INVALID USB TYPE");
                        return;
                    }
                }
                else
                {
                    _model.GetUSBEXTLeaveCmd(rx.DeviceAlias, out msg);
                }

                _msgHandler.SendMessage(msg, "JOIN_USBEXT_" + output, resp);
                SendSwitchFeedback(output, input, USB_EXT);
            }
        }

        /// <summary>
        /// Does nothing at all, with no log, unless the model has DigitalSwitchFeature. Otherwise
        /// it follows the same join-or-leave pattern as the analog join, with the digital audio
        /// commands.
        /// </summary>
        private void _setDigitalAudioInput(ushort input, ushort output)
        {
            if (_model.DigitalSwitchFeature)
            {
                string name = null;
                if (_txDevices.ContainsKey(input))
                {
                    TxDevice tx = _txDevices[input];
                    name = tx.DeviceAlias;
                }
                if (_rxDevices.ContainsKey(output))
                {
                    string msg;
                    RxDevice rx = _rxDevices[output];
                    Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                    {
                        {@"join [^\r]*\r",_handleDefault}
                    };
                    if (name != null)
                    {
                        _model.GetDigitalAudioInputCmd(name, rx.DeviceAlias, out msg);
                    }
                    else
                    {
                        _model.GetDigitalAudioLeaveCmd(rx.DeviceAlias, out msg);
                    }
                    _msgHandler.SendMessage(msg, "JOIN_AUDIO_D_" + output, resp);
                    SendSwitchFeedback(output, input, DIGITAL_AUDIO);

                }
            }
        }

        /// <summary>
        /// A video switch needs a stored OutputSetting for the output, because the model builds the
        /// join command from it (mode, format, aspect). Without one it logs a warning and sends
        /// nothing. An unknown input sends the video leave command.
        /// </summary>
        private void _setVideoInput(ushort input, ushort output)
        {
            string name = null;
            if (_txDevices.ContainsKey(input))
            {
                TxDevice tx = _txDevices[input];
                name = tx.DeviceAlias;
            }
            if (_rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                if (_matrixSettings.ContainsKey(output))
                {
                    OutputSetting settings = _matrixSettings[output];
                    string msg;
                    if (name != null)
                    {
                        _model.GetVideoSwitchCmd(name, rx.DeviceAlias, settings, out msg);
                    }
                    else
                    {
                        _model.GetVideoLeaveCmd(rx.DeviceAlias, out msg);
                    }
                    DBG.v("msg: " + msg);
                    Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                    {
                        {@"join [^\r]*\r",_handleDefault}
                    };
                    _msgHandler.SendMessage(msg, "JOIN_VIDEO" + output, resp);
                    SendSwitchFeedback(output, input, VIDEO);
                }
                else
                {
                    DBG.w("No matrix settings for output: " + output);
                }
            }
        }

        /// <summary>
        /// Builds the audio_out command text here rather than through the model. Models without
        /// AudioOutFeature only log.
        /// </summary>
        private void _setDecoderAnalogAudioSource(ushort output, string mode)
        {
            if (_model.AudioOutFeature)
            {
                if (_rxDevices.ContainsKey(output))
                {
                    RxDevice rx = _rxDevices[output];
                    Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                    {
                        {@"audio_out[^\r]*\r",_handleDefault}
                    };
                    string outCmd = "set audio_out " + rx.DeviceAlias + " " + mode + "\r";
                    _msgHandler.SendMessage(outCmd, "SET_AUDIO_OUT_" + output, resp);
                }
            }
            else
            {
                DBG.i(string.Format("DecoderAnalogAudioSource - Not supported by model : {0}", _model.Name));
            }

        }

        /// <summary>
        /// Sets the decoder's HDMI audio source through the model's command. Without
        /// AudioOutFeature, or for an unknown output, it does nothing and logs nothing.
        /// </summary>
        private void _setDecoderHdmiAudioSource(ushort output, string audioSource)
        {
            if (_model.AudioOutFeature)
            {
                if (_rxDevices.ContainsKey(output))
                {
                    RxDevice rx = _rxDevices[output];
                    Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                    {
                        {@"audio_source[^\r]*\r",_handleDefault}
                    };
                    string msg;
                    _model.GetAudioSourceCmd(rx.DeviceAlias, audioSource, out msg);
                    _msgHandler.SendMessage(msg, "SET_AUDIO_SOURCE_" + output, resp);
                }
            }
        }

        /// <summary>
        /// Routes an input to an output for one switch type. An audio switch sends up to three
        /// commands: the join, the decoder's analog output source and its HDMI audio source. A
        /// switch type not listed does nothing.
        /// </summary>
        public void SingleSwitch(ushort output, ushort input, ushort switchType)
        {
            DBG.d(string.Format("Execute SingleSwitch - output : {0}, input : {1}, type : {2}", output, input, switchType));
            switch (switchType)
            {
                case ANALOG_AUDIO:
                    DBG.v("switch audio to analog input " + input);
                    _setAnalogAudioInput(input, output);
                    _setDecoderAnalogAudioSource(output, DECODER_ANALOG_FROM_ANALOG);
                    _setDecoderHdmiAudioSource(output, DECODER_HDMI_FROM_ANALOG);
                    break;
                case DIGITAL_AUDIO:
                    DBG.v("switch digital to analog input " + input);
                    _setDigitalAudioInput(input, output);
                    _setDecoderAnalogAudioSource(output, DECODER_ANALOG_FROM_HDMI);
                    // On a digital switch, the HDMI audio source is sent only if the output has a
                    // stored HdmiMode; otherwise that step is skipped.
                    if (_matrixSettings.ContainsKey(output))
                    {
                        OutputSetting settings = _matrixSettings[output];
                        if (settings.HdmiMode != null)
                        {
                            _setDecoderHdmiAudioSource(output, settings.HdmiMode);
                        }
                    }
                    break;
                case VIDEO:
                    DBG.v("switch video to analog input " + input);
                    _setVideoInput(input, output);
                    break;
                case USB:
                    DBG.v("switch usb to input " + input);
                    _setUsbInput(input, output);
                    break;

                case USB_EXT:
                    DBG.v("switch usbext to input " + input);
                    _setUsbExtInput(input, output);
                    break;
            }
        }

        /// <summary>
        /// Direction is matched with exact case: "IN" sends through a TX device and "OUT" through
        /// an RX device. An unknown device number is skipped without a log; any other direction
        /// logs a warning.
        /// </summary>
        public void SendSerialData(string direction, ushort id, string data)
        {
            string msg;
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"serial[^\r]*\r",_handleDefault}
            };

            if(direction == "IN")
            {
                if (_txDevices.ContainsKey(id))
                {
                    TxDevice tx = _txDevices[id];
                    _model.GetSendSerialCmd(tx.DeviceAlias, data, out msg);
                    _msgHandler.SendMessage(msg, "SEND_SERIAL_" + tx.DeviceAlias, resp);
                }
            }else if(direction == "OUT")
            {
                if (_rxDevices.ContainsKey(id))
                {
                    RxDevice rx = _rxDevices[id];
                    _model.GetSendSerialCmd(rx.DeviceAlias, data, out msg);
                    _msgHandler.SendMessage(msg, "SEND_SERIAL_" + rx.DeviceAlias, resp);
                }
            }
            else
            {
                DBG.w("invalid serial send direction");
            }

        }

        /// <summary>
        /// Same direction and lookup rules as SendSerialData, using the model's IR command. Only a
        /// reply of exactly "send ir success" matches its handler.
        /// </summary>
        public void SendIRData(string direction, ushort id, string data)
        {
            string msg;
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"send ir success\r",_handleDefault}
            };

            if (direction == "IN")
            {
                if (_txDevices.ContainsKey(id))
                {
                    TxDevice tx = _txDevices[id];
                    _model.GetSendIRCmd(tx.DeviceAlias, data, out msg);
                    _msgHandler.SendMessage(msg, "SEND_IR_" + tx.DeviceAlias, resp);
                }
            }
            else if (direction == "OUT")
            {
                if (_rxDevices.ContainsKey(id))
                {
                    RxDevice rx = _rxDevices[id];
                    _model.GetSendIRCmd(rx.DeviceAlias, data, out msg);
                    _msgHandler.SendMessage(msg, "SEND_IR_" + rx.DeviceAlias, resp);
                }
            }
            else
            {
                DBG.w("invalid IR send direction");
            }
            
        }
        

        /// <summary>
        /// The preset name goes to the model's preset command as given, and the tag carries the
        /// name.
        /// </summary>
        public void LoadPreset(string presetName)
        {
            DBG.v("Load preset " + presetName);
            string msg;
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"preset load [^\r]*\r",_handleDefault}
            };
            _model.GetLoadPresetCmd(presetName, out msg);
            DBG.v("msg: " + msg);
            _msgHandler.SendMessage(msg, "LOAD_PRESET_" + presetName, resp);
        }

        /// <summary>
        /// CEC goes only to RX devices; an unknown output number is skipped without a log.
        /// </summary>
        public void SendCEC(ushort id, string cmd)
        {
            DBG.v("Send cec " + cmd);
            if (_rxDevices.ContainsKey(id))
            {
                string msg;
                RxDevice rx = _rxDevices[id];
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"cec [^\r]*\r",_handleDefault}
                };
                _model.GetSendCECCmd(rx.DeviceAlias, cmd, out msg);
                _msgHandler.SendMessage(msg, "SEND_CEC_" + rx.DeviceAlias, resp);
            }
        }

        /// <summary>
        /// Sends the text unchanged with no reply handlers, so the caller must include any line
        /// ending the device needs. Null or empty text is not sent.
        /// </summary>
        public void CustomCommand(string cmd)
        {
            DBG.d(string.Format("CustomCommand : {0}", cmd));
            if (!string.IsNullOrEmpty(cmd))
            {
                _msgHandler.SendMessage(cmd, "SEND_CUSTOM_CMD");
            }
        }

        /// <summary>
        /// Takes a device alias, not an output number, and writes the level straight into the
        /// volume command text with no range check or feature check.
        /// </summary>
        public void SendVolume(ushort level, string device)
        {
            DBG.v(string.Format("SendVolume: level {0} device: {1}", level, device));
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"set volume [^\r]*\r",_handleDefault}
            };
            string msg = string.Format("set volume {0} {1}\r", device, level);
            _msgHandler.SendMessage(msg, "SEND_Volume_" + device, resp);
        }

        /// <summary>
        /// Sends the next item the poller hands out, keeping its tag and reply handlers. A null
        /// item sends nothing. _poller exists only after CreateTCPConnection, so an earlier call
        /// throws NullReferenceException.
        /// </summary>
        public void SendNextPoll()
        {
            // Retrieve a polling item from poll manager
            PollMessageItem item = _poller.GetNextPollMessage();
            if (item != null)
            {
                DBG.d("OnSendPoll - Send Poll Message");
                // Extract Message from poll item and send to message handler
                MessageItem message = item.Msg;
                _msgHandler.SendMessage(message.Message.ToString(), message.Tag, message.ResponseExpectedWithFunction);
            }
        }

        /// <summary>
        /// For models with VolumeFeature, adds two repeating low-priority polls per RX device: "get
        /// volume", whose reply only reaches the logging handler, and "get video_mute", whose reply
        /// raises mute feedback.
        /// </summary>
        internal void AddVolumetoPoller()
        {
            DBG.v("AddVolumetoPoller");
            MessageItem item;
            int pollMethod = Janus.Poller.Poller.PRIORITY_LOW;
            int pollType = Janus.Poller.Poller.POLL_REPEAT;
            string msg = "";
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"get volume ([^\r]*)\r",_handleDefault}
                };
            if (_model.VolumeFeature)
            {
                DBG.v("GetVolume");
                foreach (KeyValuePair<ushort, RxDevice> entry in _rxDevices)
                {
                    ushort index = entry.Key;
                    RxDevice device = entry.Value;

                    // Each poll item gets its own reply table, so the volume and mute items don't
                    // share a dictionary.
                    resp = new Dictionary<string, Action<string>>
                    {
                        {@"get volume ([^\r]*)\r",_handleDefault}
                    };
                    msg = string.Format("get volume {0}\r", device.DeviceAlias);
                    item = new MessageItem(msg, "GetVolume_" + index) { ResponseExpectedWithFunction = resp };
                    _poller.Add(item, "GetVolume_" + index, pollMethod, pollType);

                    // index is declared inside the loop body, so each mute lambda keeps its own
                    // output number. A reply containing "true" anywhere reports muted (1),
                    // anything else unmuted (0).
                    resp = new Dictionary<string, Action<string>>
                    {
                        {@"get video_mute([^\r]*)\r",(data) => {
                            DBG.v("received Mute status: " + data);
                            _sendMuteFeedback(index, data.Contains("true"));
                        }
                        }
                    };
                    msg = string.Format("get video_mute {0}\r", device.DeviceAlias);
                    item = new MessageItem(msg, "GetMute_" + index) { ResponseExpectedWithFunction = resp };
                    _poller.Add(item, "GetMute_" + index, pollMethod, pollType);
                }
            }
        }

        /// <summary>
        /// For NonAsync models only, adds four repeating low-priority polls: "get matrix" for
        /// audio, video, usb and usb_ext. Each reply is parsed into SwitchFeedback events by its
        /// own handler, since these models are not expected to announce routing by themselves.
        /// </summary>
        internal void InitializePoller()
        {
            MessageItem item;
            int pollMethod = Janus.Poller.Poller.PRIORITY_LOW;
            int pollType = Janus.Poller.Poller.POLL_REPEAT;
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"get volume ([^\r]*)\r",_handleDefault}
            };
            if (_model.NonAsync)
            {
                resp = new Dictionary<string, Action<string>>
                {
                    {@"get matrix success ([^\r]*)\r",_handleNonAsyncAudio}
                };
                string msg = "get matrix audio\r";
                item = new MessageItem(msg, "GetAudio") { ResponseExpectedWithFunction = resp };
                _poller.Add(item, "GetAudio", pollMethod, pollType);

                resp = new Dictionary<string, Action<string>>
                {
                    {@"get matrix success ([^\r]*)\r",_handleNonAsyncVideo}
                };
                msg = "get matrix video\r";
                item = new MessageItem(msg, "GetAudio") { ResponseExpectedWithFunction = resp };
                _poller.Add(item, "GetVideo", pollMethod, pollType);

                resp = new Dictionary<string, Action<string>>
                {
                    {@"get matrix success ([^\r]*)\r",_handleNonAsyncUsb}
                };
                msg = "get matrix usb\r";
                item = new MessageItem(msg, "GetUSB") { ResponseExpectedWithFunction = resp };
                _poller.Add(item, "GetUSB", pollMethod, pollType);

                resp = new Dictionary<string, Action<string>>
                {
                    {@"get matrix success ([^\r]*)\r",_handleNonAsyncUsbExt}
                };
                msg = "get matrix usb_ext\r";
                item = new MessageItem(msg, "GetUSBEXT") { ResponseExpectedWithFunction = resp };
                _poller.Add(item, "GetUSBEXT", pollMethod, pollType);
            }
        }

        /// <summary>
        /// The three setters write the percent, analog or native level onto the output's volume
        /// object. They act only when the model has VolumeFeature and the output is known.
        /// </summary>
        public void SetOutputVolume(ushort output, ushort volume)
        {
            if (_model.VolumeFeature && _rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                rx.volume.SetPercentLevel = volume;
            }
        }

        public void SetOutputAnalogVolume(ushort output, ushort volume)
        {
            if (_model.VolumeFeature && _rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                rx.volume.SetAnalogLevel = volume;
            }
        }
        public void SetOutputNativeVolume(ushort output, ushort volume)
        {
            if (_model.VolumeFeature && _rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                rx.volume.Level = volume;
            }
        }

        /// <summary>
        /// The step size is stored on the volume object before stepping, so each call can use a
        /// different step. DecreaseOutputVolume below works the same way.
        /// </summary>
        public void IncreaseOutputVolume(ushort output, ushort stepSize)
        {
            if (_model.VolumeFeature && _rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                rx.volume.Step = stepSize;
                rx.volume.StepUp();
            }
        }

        public void DecreaseOutputVolume(ushort output, ushort stepSize)
        {
            if (_model.VolumeFeature && _rxDevices.ContainsKey(output))
            {
                RxDevice rx = _rxDevices[output];
                rx.volume.Step = stepSize;
                rx.volume.StepDown();
            }
        }

        /// <summary>
        /// The three reboot-all methods send fixed commands for every device, every RX or every TX.
        /// Their replies only reach the logging handler.
        /// </summary>
        public void rebootAllDevices()
        {
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"reboot success[^\r]*\r",_handleDefault}
            };
            string msg = "reboot all\r";
            _msgHandler.SendMessage(msg, "REBOOT ALL", resp);

        }

        public void rebootAllOutputs()
        {
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"reboot success[^\r]*\r",_handleDefault}
            };
            string msg = "reboot all_rx\r";
            _msgHandler.SendMessage(msg, "REBOOT_RX", resp);

        }

        public void rebootAllInputs()
        {
            Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
            {
                {@"reboot success[^\r]*\r",_handleDefault}
            };
            string msg = "reboot all_tx\r";
            _msgHandler.SendMessage(msg, "REBOOT_TX", resp);

        }

        /// <summary>
        /// Reboots one TX by its alias; an unknown input number sends nothing. rebootRX below does
        /// the same for outputs.
        /// </summary>
        public void rebootTX(ushort index)
        {
            {
                if (_txDevices.ContainsKey(index))
                {
                    TxDevice tx = _txDevices[index];
                    Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"reboot success[^\r]*\r",_handleDefault}
                };
                    string msg = "reboot " + tx.DeviceAlias + "\r";
                    _msgHandler.SendMessage(msg, "REBOOT_" + tx.DeviceAlias, resp);
                }
            }

        }

        public void rebootRX(ushort index)
        {
            {
                if (_rxDevices.ContainsKey(index))
                {
                    RxDevice rx = _rxDevices[index];
                    Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"reboot success[^\r]*\r",_handleDefault}
                };
                    string msg = "reboot " + rx.DeviceAlias + "\r";
                    _msgHandler.SendMessage(msg, "REBOOT_" + rx.DeviceAlias, resp);
                }
            }

        }



        /// <summary>
        /// Sends "set audio_source &lt;alias&gt; &lt;value&gt;" to a TX device. An unknown input
        /// number is skipped. The three public wrappers below choose hdmi, auto or analog.
        /// </summary>
        private void SendEncoderAudioSource(ushort index, string Command)
        {
            if (_txDevices.ContainsKey(index))
            {
                TxDevice tx = _txDevices[index];
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"set audio_source success[^\r]*\r",_handleDefault}
                };
                string msg = "set audio_source " + tx.DeviceAlias + " " + Command + "\r";
                _msgHandler.SendMessage(msg, "ENCODERAUDIOSOURCE_" + tx.DeviceAlias, resp);
            }

        }

        public void EncoderAudioSourceHDMI(ushort index)
        {
            SendEncoderAudioSource(index, Arranger.ENCODER_AUDIOSOURCE_HDMI);
        }

        public void EncoderAudioSourceAuto(ushort index)
        {
            SendEncoderAudioSource(index, Arranger.ENCODER_AUDIOSOURCE_AUTO);
        }

        public void EncoderAudioSourceAnalog(ushort index)
        {
            SendEncoderAudioSource(index, Arranger.ENCODER_AUDIOSOURCE_ANALOG);

        }


        /// <summary>
        /// Same audio_source command, but sent to an RX device with the decoder values. The HDMI
        /// values are the same strings that SetHdmiConfig stores.
        /// </summary>
        private void SendDecoderAudioSource(ushort index, string Command)
        {
            if (_rxDevices.ContainsKey(index))
            {
                RxDevice rx = _rxDevices[index];
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"set audio_source success[^\r]*\r",_handleDefault}
                };
                string msg = "set audio_source " + rx.DeviceAlias + " " + Command + "\r";
                _msgHandler.SendMessage(msg, "DECODERAUDIOSOURCE_" + rx.DeviceAlias, resp);
            }

        }

        public void DecoderAudioSourceHDMISync(ushort index)
        {
            SendDecoderAudioSource(index, Arranger.DECODER_AUDIOSOURCE_HDMI_SYNC);
        }

        public void DecoderAudioSourceHDMIDownmixAudio(ushort index)
        {
            SendDecoderAudioSource(index, Arranger.DECODER_AUDIOSOURCE_HDMI_DOWNMIX);
        }

        public void DecoderAudioSourceHDMIMultichannelAudio(ushort index)
        {
            SendDecoderAudioSource(index, Arranger.DECODER_AUDIOSOURCE_HDMI_MULTICHANNEL);
        }

        public void DecoderAudioSourceAnalog(ushort index)
        {
            SendDecoderAudioSource(index, Arranger.DECODER_AUDIOSOURCE_ANALOG);

        }

        /// <summary>
        /// Sends video_mute true or false to one RX device; an unknown output sends nothing.
        /// </summary>
        private void SendMute(ushort index, string Command)
        {
            if (_rxDevices.ContainsKey(index))
            {
                RxDevice rx = _rxDevices[index];
                Dictionary<string, Action<string>> resp = new Dictionary<string, Action<string>>
                {
                    {@"set video_mute success[^\r]*\r",_handleDefault}
                };
                string msg = "set video_mute " + rx.DeviceAlias + " " + Command + "\r";
                _msgHandler.SendMessage(msg, "MUTE_" + rx.DeviceAlias, resp);
            }

        }

        /// <summary>
        /// MuteFeedback is raised right after queuing the command, even when the output is unknown
        /// and nothing was sent. The mute poll later reports what the device actually says.
        /// </summary>
        public void MuteOn(ushort index)
        {
            SendMute(index, "true");
            SendMuteFeedback(index, 1);
        }

        public void MuteOff(ushort index)
        {
            SendMute(index, "false");
            SendMuteFeedback(index, 0);
        }

        /// <summary>
        /// Parses a line such as "notify network 'RX4' true". The state must be exactly "true" for
        /// online, and the line must end right after the state word. The device name then goes to
        /// _sendOnlineFeedback.
        /// </summary>
        internal void handleNotifyNetwork(string data)
        {
            DBG.d("handleNotifyNetwork() " + data);
            var match = Regex.Match(data, @"notify network\s+'(\w+)'\s+(\w+)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var device = match.Groups[1].Value;
                string state = match.Groups[2].Value;
                DBG.v(string.Format("notify network device: {0} state: {1}", device, state));
                _sendOnlineFeedback(device, state == "true");
            }
        }

        internal void _sendMuteFeedback(ushort number, bool state)
        {
            DBG.v(string.Format("_sendMuteFeedback: {0} state: {1}", number, state));
            ushort value = state ? (ushort)1 : (ushort)0;
            SendMuteFeedback(number, value);
        }

        /// <summary>
        /// The RX or TX number is taken from the name, in any case, and raised as output or input
        /// online state. For example, "TX7" with state true gives InputOnlineState(7, 1). A name
        /// holding both patterns raises both events.
        /// </summary>
        internal void _sendOnlineFeedback(string name, bool state)
        {
            ushort value = state ? (ushort)1 : (ushort)0;
            var rx = Regex.Match(name, @"RX(\d+)", RegexOptions.IgnoreCase);
            if (rx.Success)
            {
                ushort rxIndex = ushort.Parse(rx.Groups[1].Value);
                if (OutputOnlineState != null)
                {
                    OutputOnlineState(this, new SimplPlusEvent(
                        new List<ushort>
                        {
                            rxIndex,
                            value
                        }
                        )
                    );
                }
            }
            var tx = Regex.Match(name, @"TX(\d+)", RegexOptions.IgnoreCase);
            if (tx.Success)
            {
                ushort txIndex = ushort.Parse(tx.Groups[1].Value);
                if (InputOnlineState != null)
                {
                    InputOnlineState(this, new SimplPlusEvent(
                        new List<ushort>
                        {
                            txIndex,
                            value
                        }
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Parses "notify display '&lt;device&gt;' &lt;state&gt;". Any state containing "true"
        /// counts as connected, and the result goes out as OutputHotplug.
        /// </summary>
        internal void handleNotifyDisplay(string data)
        {
            DBG.d("handleNotifyDisplay() " + data);
            var match = Regex.Match(data, @"notify display\s+'(\w+)'\s+(\w+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string device = match.Groups[1].Value;
                string state = match.Groups[2].Value;
                DBG.v(string.Format("notify display device: {0} state: {1}", device, state));
                _sendDisplayStatusFeedback(device, state.Contains("true"));
            }
        }

        /// <summary>
        /// Only names with an RX number raise OutputHotplug. Names with a TX number are ignored
        /// here.
        /// </summary>
        private void _sendDisplayStatusFeedback(string name, bool value)
        {
            ushort state = value ? (ushort)1 : (ushort)0;
            var rx = Regex.Match(name, @"RX(\d+)", RegexOptions.IgnoreCase);
            if (rx.Success)
            {
                ushort index = ushort.Parse(rx.Groups[1].Value);
                if (OutputHotplug != null)
                {
                    OutputHotplug(this, new SimplPlusEvent(
                        new List<ushort>
                        {
                            index,	
                            state
                        }
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Parses "notify source '&lt;device&gt;' &lt;state&gt;" the same way. The result goes out
        /// as InputHotplug for TX names only.
        /// </summary>
        internal void handleNotifySource(string data)
        {
            DBG.d("handleNotifySource() " + data);
            var match = Regex.Match(data, @"notify source\s+'(\w+)'\s+(\w+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string device = match.Groups[1].Value;
                string state = match.Groups[2].Value;
                DBG.v(string.Format("notify source device: {0} state: {1}", device, state));
                _sendVideoSourceFeedback(device, state.Contains("true"));
            }
        }

        private void _sendVideoSourceFeedback(string name, bool value)
        {
            ushort state = value ? (ushort)1 : (ushort)0;
            var tx = Regex.Match(name, @"TX(\d+)", RegexOptions.IgnoreCase);
            if (tx.Success)
            {
                ushort index = ushort.Parse(tx.Groups[1].Value);
                if (InputHotplug != null)
                {
                    InputHotplug(this, new SimplPlusEvent(
                        new List<ushort>
                        {
                            index,	
                            state
                        }
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Parses "notify stream '&lt;rx&gt;' '&lt;tx&gt;' &lt;type&gt;", where the quotes around
        /// the tx are optional. For example, 'RX2' 'TX5' audio_a raises feedback (2, 5,
        /// ANALOG_AUDIO). A tx of "null", or one with no TX number, reports input 0. A type not
        /// listed, including an empty one, is reported as VIDEO.
        /// </summary>
        internal void handleNotifyStream(string data)
        {
            DBG.d("handleNotifyStream() " + data);
            var match = Regex.Match(data, @"notify stream\s+'(\w+)'\s+'?(\w+)'?\s+(.*)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                String rx = match.Groups[1].Value;
                String tx = match.Groups[2].Value;
                string encType = match.Groups[3].Value;
                DBG.v(string.Format("notify stream rx: {0} tx: {1} mode: {2}", rx, tx, encType));
                var rxNum = Regex.Match(rx, @"RX(\d+)", RegexOptions.IgnoreCase);
                if (rxNum.Success)
                {
                    ushort txIndex, rxIndex = ushort.Parse(rxNum.Groups[1].Value);
                    if (tx != "null") // No Tx Station on that rx 
                    {
                        var txNum = Regex.Match(tx, @"TX(\d+)", RegexOptions.IgnoreCase);
                        if (txNum.Success)
                        {
                            txIndex = ushort.Parse(txNum.Groups[1].Value);
                        }
                        else
                        {
                            txIndex = 0;
                        }
                    }
                    else
                    {
                        txIndex = 0;
                    }
                    if (encType == "audio_a")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, ANALOG_AUDIO);
                    }
                    else if (encType == "audio_d")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, DIGITAL_AUDIO);
                    }
                    else if (encType == "usb")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, USB);
                    }
                    else if (encType == "usb_ext")
                    {
                        SendSwitchFeedback(rxIndex, txIndex, USB_EXT);
                    }
                    else
                    {
                        SendSwitchFeedback(rxIndex, txIndex, VIDEO);
                    }
                }

            }
        }

        /// <summary>
        /// Splits a serial notify into device and data. Data from an RX device is raised with
        /// direction "OUT" and data from a TX with "IN", matching the directions SendSerialData
        /// takes. A name holding both patterns raises both events.
        /// </summary>
        internal void handleNotifySerial(string data)
        {
            DBG.d("handleNotifySerial() " + data);
            var match = Regex.Match(data, @"notify serial\s+'(\w+)'\s+(.*)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string device = match.Groups[1].Value;
                string serialData = match.Groups[2].Value;
                DBG.v(string.Format("notify serial device: {0} data: {1}", device, data));
                var rxNum = Regex.Match(device, @"RX(\d+)", RegexOptions.IgnoreCase);
                if (rxNum.Success)
                {
                    ushort index = ushort.Parse(rxNum.Groups[1].Value);
                    SendSerialDataFeedback("OUT", index, serialData);
                }
                var txNum = Regex.Match(device, @"TX(\d+)", RegexOptions.IgnoreCase);
                if (txNum.Success)
                {
                    ushort index = ushort.Parse(txNum.Groups[1].Value);
                    SendSerialDataFeedback("IN", index, serialData);
                }
            }
        }

        // IJanusCws implementations
        public string CwsRoute
        {
            // Fixed route name this instance reports to the CWS framework.
            get { return "/liberty_arranger"; }
        }
        private void writeContextResponse(HttpCwsContext context, Int32 statusCode, String response)
        {
            context.Response.StatusCode = statusCode;
            context.Response.Write(response, true);
        }
        /// <summary>
        /// Removes this instance's CWS path from the request path, trims slashes and dispatches on
        /// the first segment. For example, "&lt;cwsPath&gt;/api/x" becomes "api/x" and goes to the
        /// API handler. A path whose last segment is "debug" goes to the debug setup. Anything else
        /// gets 202 with an empty body. Every response allows any origin.
        /// </summary>
        public void HandleCwsContext(HttpCwsContext context)
        {
            DBG.d(string.Format("Liberty Handling : {0}", context.Request.Path));
            context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            // If the CWS path isn't found in the request path, the full path is used as it is.
            int routeStart = context.Request.Path.IndexOf(_cwsPath);
            string requestPath = routeStart < 0 ? context.Request.Path : context.Request.Path.Remove(routeStart, _cwsPath.Length);
            requestPath = requestPath.Trim('/');
            string[] path =  requestPath.Split('/');
            switch(path.First().ToLower())
            {
                case "webview":
                    if(_webviewRequestHandler == null)
                    {
                        writeContextResponse(context, 503, "Page Unavailable");
                        return;
                    }
                    _webviewRequestHandler.ProcessRequest(context);
                    return;
                case "api":
                    if(_apiRequestHandler == null)
                    {
                        writeContextResponse(context, 503, "Page Unavailable");
                        return;
                    }
                    _apiRequestHandler.ProcessRequest(context);
                    return;
            }


            // Checked only after the first segment matched neither webview nor api. An empty path
            // splits into a single empty segment and falls through to the 202 reply.
            if (path.Last().ToLower() == "debug")
            {
                DBG.BroadcastSetupFromContext(context);
                return;
            }

            writeContextResponse(context, 202, string.Empty);

        }

    }
}
