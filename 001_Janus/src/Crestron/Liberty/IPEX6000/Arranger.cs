/*
 * Drives a matrix of networked transmitters and receivers over one TCP text link, and reports
 * their state to SIMPL+ through SimplPlusEvent events. CreateTCPConnection opens the link, and the
 * first connected state sends a device query. Its reply fills the TX (input) and RX (output)
 * tables, keyed by the number in each alias, and asks each device for its status. The switch,
 * serial, IR, CEC and preset calls look devices up in those tables and send one command line each,
 * using per-output video and HDMI settings that are kept in _matrixSettings and persisted as JSON.
 * The internal handleNotify methods turn notify lines into feedback events, and HTTP requests
 * under the registered CWS path are routed to the API, webview or debug handling.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Janus.ThreadSafe;
using Newtonsoft.Json;

using Crestron.SimplSharp;
using Janus.Persist;
using Janus.Debug;
using Janus.Comms;
using Janus.Utils;
using Janus.CWS;
using Janus.MessageHandler;

namespace Janus.Crestron.Liberty.IPEX6000
{
    /// <summary>
    /// Acts both as the device controller and as an IJanusCws endpoint whose web requests arrive
    /// through HandleCwsContext.
    /// </summary>
    public class Arranger : IDisposable, IJanusCws
    {
        /// <summary>
        /// Registers with the CWS helper before building the request handlers, because both
        /// handlers are given the returned path. Saved output settings are loaded last, and they
        /// replace the empty _matrixSettings made by the field initialiser.
        /// </summary>
        public Arranger()
        {
            IntegrationID = "Arranger";

            _jcws = JanusCwsHelper.Get;
            _cwsPath = _jcws.RegisterCws(this);

            SendConnStatus("DISCONNECTED", 0);

            // Each format table is stored under the name of its own field.
            _videoFormats.Add("SYNC_SCALE_VIDEO_FORMATS", SYNC_SCALE_VIDEO_FORMATS);
            _videoFormats.Add("FAST_VIDEO_FORMATS", FAST_VIDEO_FORMATS);

            _videoSettings = new VideoSettings(FAST_VIDEO_FORMATS, SYNC_SCALE_VIDEO_FORMATS);
            // Each label is paired with the word this class sends or stores for it. Aspects and
            // HDMI modes are added in the same order as the ASPECTS and HDMI_MODES arrays, which
            // the Set*Config methods index with 1-based numbers.
            _videoSettings.AddVideoMode("Fast", VIDEO_MODE_FAST);
            _videoSettings.AddVideoMode("Sync Scale", VIDEO_MODE_SYNC_SCALE);
            _videoSettings.AddVideoMode("Sync", VIDEO_MODE_SYNC);

            _videoSettings.AddAspect("Keep", ASPECT_KEEP);
            _videoSettings.AddAspect("Stretch", ASPECT_STRETCH);
            _videoSettings.AddAspect("Crop", ASPECT_CROP);

            _videoSettings.AddHdmiMode("Sync", HDMI_MODE_SYNC);
            _videoSettings.AddHdmiMode("Downmix", HDMI_MODE_DOWNMIX);
            _videoSettings.AddHdmiMode("Multi Channel", HDMI_MODE_MULTICHANNEL);

            _apiRequestHandler = new ApiRequestHandler(DBG, _cwsPath, this);
            _webviewRequestHandler = new WebviewRequestHandler(DBG, _cwsPath);

            _loadDataFromStore();
        }

        /// <summary>
        /// Several commands can be joined with semicolons. Each is trimmed and split on single
        /// spaces, and only a command whose first word contains "debug" in any case is passed on,
        /// as its whole word array. For "debug on; status" the first goes to Debug.ConsoleCommand
        /// and "status" is dropped. An empty segment gives one empty word and is skipped.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmdString)
        {
            string[] cmds = cmdString.ToString().Split(';');
            foreach (string command in cmds)
            {
                string[] cmdStringArray = command.Trim().Split(' ');

                if (cmdStringArray[0].ToLower().Contains("debug"))
                {
                    Debug.Debug.ConsoleCommand(cmdStringArray);
                }
            }
        }

        /// <summary>
        /// Tears down only while no ConnStatusCallbackFn is assigned; with a callback set, this
        /// call only logs.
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
        /// The _disposed flag turns every later call into a no-op. The message handler is closed
        /// before it is disposed, in the same order CreateTCPConnection uses when it replaces a
        /// link.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DBG.d("Dispose( " + disposing + " )");
            if (!_disposed)
            {
                _disposed = true;
                if (_msgHandler != null)
                {
                    _msgHandler.CloseComms();
                    _msgHandler.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the shared Arranger on the first call and returns that same object afterwards.
        /// The public constructor can still build separate instances, and each of them registers
        /// with the CWS helper.
        /// </summary>
        public static Arranger Instance()
        {
			if( _arranger == null )
			{
				_arranger = new Arranger();
			}
			return _arranger;
        }

        /// <summary>
        /// ConnectionStatus carries the status word plus 1 or 0. SwitchFeedback carries output,
        /// input and type. The online and hotplug events carry a device number plus 1 or 0.
        /// SerialDataFeedback carries the direction and text plus the device number.
        /// </summary>
        public event EventHandler<SimplPlusEvent> ConfigurationStatus;
        public event EventHandler<SimplPlusEvent> ConnectionStatus;
        public event EventHandler<SimplPlusEvent> InputAdded;
        public event EventHandler<SimplPlusEvent> OutputAdded;
        public event EventHandler<SimplPlusEvent> SwitchFeedback;
        public event EventHandler<SimplPlusEvent> InputHotplug;
        public event EventHandler<SimplPlusEvent> OutputHotplug;
        public event EventHandler<SimplPlusEvent> InputOnlineState;
        public event EventHandler<SimplPlusEvent> OutputOnlineState;
        public event EventHandler<SimplPlusEvent> SerialDataFeedback;

        public delegate void AuthenticationDelegate(bool state, string message);
        public delegate void Digital_TwoIntParamDelegate(ushort value, ushort value2);
        public string IntegrationID { get; set; }
        /// <summary>
        /// Write-only; the value is forwarded to the webview handler built in the constructor.
        /// </summary>
        public string DriverPath { set { _webviewRequestHandler.DriverPath = value; } }
        public Digital_TwoIntParamDelegate ConnStatusCallbackFn { get; set; }
        public AuthenticationDelegate AuthenticationState { get; set; }

        public string SelectedSite { get { return _selectedSite;} }

        private string _selectedSite = "";

        /// <summary>
        /// Stays null until the first connection state change, then holds true or false.
        /// ConnectionStateChanged compares against it so that only real transitions are reported.
        /// </summary>
        private bool? _connected;

        public bool? Connected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Expose the numbers that SingleSwitch expects as switchType: 1 analog audio, 2 digital
        /// audio, 3 video, 4 USB.
        /// </summary>
        public static int AnalogAudioSwitchType { get { return ANALOG_AUDIO; } }
        public static int DigitalgAudioSwitchType { get { return DIGITAL_AUDIO; } }
        public static int VideoSwitchType { get { return VIDEO; } }
        public static int UsbSwitchType { get { return USB; } }

        /// <summary>
        /// _setVideoInput appends only stretch or crop to a join command, so the Keep choice adds
        /// no aspect word.
        /// </summary>
        public const string ASPECT_KEEP = "";
        public const string ASPECT_STRETCH = "stretch";
        public const string ASPECT_CROP = "crop";

        /// <summary>
        /// Each mode word follows "join" in a video switch command. _setVideoInput compares these
        /// words by string value, so settings reloaded from JSON still match them.
        /// </summary>
        public string VIDEO_MODE_FAST = "fast";
        public string VIDEO_MODE_SYNC_SCALE = "sync_scale";
        public string VIDEO_MODE_SYNC = "sync";

        /// <summary>
        /// SetFastConfig indexes this array with aspect-1: 1 is keep, 2 stretch, 3 crop. An aspect
        /// of 0 gives index -1, and any value above 3 also throws IndexOutOfRangeException.
        /// </summary>
        public string[] ASPECTS = { ASPECT_KEEP, ASPECT_STRETCH, ASPECT_CROP };

        /// <summary>
        /// Words sent with set audio_out or set audio_source after an audio switch;
        /// DECODER_ANALOG_FROM_HDMI has the same text as HDMI_MODE_DOWNMIX.
        /// </summary>
        private const string DECODER_ANALOG_FROM_ANALOG = "analog";
        private const string DECODER_ANALOG_FROM_HDMI = "hdmi_2";

        private const string DECODER_HDMI_FROM_ANALOG = "analog";

        /// <summary>
        /// SetHdmiConfig stores these words in OutputSetting.HdmiMode, and a digital audio switch
        /// sends the stored word with set audio_source.
        /// </summary>
        private const string HDMI_MODE_SYNC = "hdmi_sync";
        private const string HDMI_MODE_DOWNMIX = "hdmi_2";
        private const string HDMI_MODE_MULTICHANNEL = "hdmi";

        private const int CONNECT_TIMEOUT_TIME = 15000;
        /// <summary>
        /// handleNotifyStream uses the same four numbers for its input types, so a SwitchFeedback
        /// type matches the switchType given to SingleSwitch.
        /// </summary>
        private const int ANALOG_AUDIO = 1;
        private const int DIGITAL_AUDIO = 2;
        private const int VIDEO = 3;
        private const int USB = 4;

        /// <summary>
        /// SetHdmiConfig indexes this array with mode-1, so valid modes are 1 to 3.
        /// </summary>
        private string[] HDMI_MODES = { HDMI_MODE_SYNC, HDMI_MODE_DOWNMIX, HDMI_MODE_MULTICHANNEL };
        /// <summary>
        /// Holds 21 entries, indexed with format-1 by SetFastConfig, so valid formats are 1 to 21.
        /// Entry 1, HD 720p 50Hz, is the default given to newly found outputs. Width, height and
        /// frame rate become the size part of a fast join.
        /// </summary>
        private VideoFormat[] FAST_VIDEO_FORMATS = new VideoFormat[]
        {
            new VideoFormat{ LABEL="HD 720p 50Hz", X=1280, Y=720, FPS=50 },
            new VideoFormat{ LABEL="HD 720p 60Hz", X=1280, Y=720, FPS=60 },
            new VideoFormat{ LABEL="HD 1080p 50Hz", X=1920, Y=1080, FPS=50 },
            new VideoFormat{ LABEL="HD 1080p 60Hz", X=1920, Y=1080, FPS=60 },
            new VideoFormat{ LABEL="UHD 2160p 25Hz", X=3840, Y=2160, FPS=25 },
            new VideoFormat{ LABEL="UHD 2160p 30Hz", X=3840, Y=2160, FPS=30 },
            new VideoFormat{ LABEL="UHD 2160p 50Hz", X=3840, Y=2160, FPS=50 },
            new VideoFormat{ LABEL="UHD 2160p 60Hz", X=3840, Y=2160, FPS=60 },
            new VideoFormat{ LABEL="Cinema 4096x2160 24Hz", X=4096, Y=2160, FPS=24 },
            new VideoFormat{ LABEL="Cinema 4096x2160 30Hz", X=4096, Y=2160, FPS=30 },
            new VideoFormat{ LABEL="Cinema 4096x2160 60Hz", X=4096, Y=2160, FPS=60 },
            new VideoFormat{ LABEL="1024x768 60Hz", X=1024, Y=768, FPS=60 },
            new VideoFormat{ LABEL="1280x768 60Hz", X=1280, Y=768, FPS=60 },
            new VideoFormat{ LABEL="1280x960 60Hz", X=1280, Y=960, FPS=60 },
            new VideoFormat{ LABEL="1280x1024 60Hz", X=1280, Y=1024, FPS=60 },
            new VideoFormat{ LABEL="1360x768 60Hz", X=1360, Y=768, FPS=60 },
            new VideoFormat{ LABEL="1400x1050 60Hz", X=1400, Y=1050, FPS=60 },
            new VideoFormat{ LABEL="1600x1200 60Hz", X=1600, Y=1200, FPS=60 },
            new VideoFormat{ LABEL="1680x1050 60Hz", X=1680, Y=1050, FPS=60 },
            new VideoFormat{ LABEL="1920x1200 60Hz", X=1920, Y=1200, FPS=60 },
            new VideoFormat{ LABEL="2560x1440 60Hz", X=2560, Y=1440, FPS=60 }
        };

        /// <summary>
        /// Holds 13 entries with no FPS set, indexed with format-1 by SetSyncScaleConfig, so valid
        /// formats are 1 to 13.
        /// </summary>
        private VideoFormat[] SYNC_SCALE_VIDEO_FORMATS = new VideoFormat[]
        {
            new VideoFormat{ LABEL="HD 720p", X=1280, Y=720 },
            new VideoFormat{ LABEL="HD 1080p", X=1920, Y=1080 },
            new VideoFormat{ LABEL="UHD 2160p", X=3840, Y=2160 },
            new VideoFormat{ LABEL="Cinema 4096x2160", X=4096, Y=2160 },
            new VideoFormat{ LABEL="1024x768", X=1024, Y=768 },
            new VideoFormat{ LABEL="1280x768", X=1280, Y=768 },
            new VideoFormat{ LABEL="1280x960", X=1280, Y=960 },
            new VideoFormat{ LABEL="1280x1024", X=1280, Y=1024 },
            new VideoFormat{ LABEL="1360x768", X=1360, Y=768 },
            new VideoFormat{ LABEL="1400x1050", X=1400, Y=1050 },
            new VideoFormat{ LABEL="1600x1200", X=1600, Y=1200 },
            new VideoFormat{ LABEL="1680x1050", X=1680, Y=1050 },
            new VideoFormat{ LABEL="1920x1200", X=1920, Y=1200 }
        };

        private Dictionary<string, VideoFormat[]> _videoFormats = new Dictionary<string, VideoFormat[]>();

        /// <summary>
        /// Passed to TCPSocketClient.Initialise each time a new link is made.
        /// </summary>
        private int _ipBufferSize = 32000;

        /// <summary>
        /// RX devices are the outputs and TX devices the inputs, each keyed by the number after RX
        /// or TX in its alias. _matrixSettings is keyed by output number, and entries are added or
        /// replaced here but never removed.
        /// </summary>
        public TSDictionary<ushort, RxDevice> _rxDevices = new TSDictionary<ushort, RxDevice>();
        private TSDictionary<ushort, TxDevice> _txDevices = new TSDictionary<ushort, TxDevice>();
        public TSDictionary<ushort, OutputSetting> _matrixSettings = new TSDictionary<ushort, OutputSetting>();

        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Arranger).FullName);

        /// <summary>
        /// An address that fails IPv4 validation is logged and changes nothing, so any existing
        /// link stays up. The state callback is attached before Initialize and OpenComms, so state
        /// changes raised while the link opens reach ConnectionStateChanged.
        /// </summary>
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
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

            var tcpClient = new TCPSocketClient();
            tcpClient.Initialise(Ip_Address, Port, _ipBufferSize);
            _msgHandler = new CustomMessageHandler(this);
            _msgHandler.onConnectStateChanged += ConnectionStateChanged;
            _msgHandler.Initialize(tcpClient);
            _msgHandler.OpenComms();
        }

        /// <summary>
        /// Any state other than CONNECTED counts as disconnected. The device query runs only on a
        /// transition into connected, so a reconnect after a drop queries again while repeated
        /// CONNECTED reports do nothing. A disconnect is reported only if the link had been
        /// connected.
        /// </summary>
        private void ConnectionStateChanged(int newState, int oldState)
        {
            if (newState == MessageHandlerBase.CONNECTED)
            {
                DBG.i("CONNECTED");
                if (_connected != true)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                    _getDevices();
                }
            }
            else
            { 
                DBG.i("DISCONNECTED");
                if (_connected == true)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        /// <summary>
        /// Sends the status word with 1 for connected or 0 for disconnected, as
        /// ConnectionStateChanged passes them.
        /// </summary>
        private void SendConnStatus(string connStatus, ushort connState)
        {
            if (ConnectionStatus != null)
            {
                ConnectionStatus(this, new SimplPlusEvent(new List<string> { connStatus },
                                                          new List<ushort> { connState }));
            }
        }

        /// <summary>
        /// Values go out in the order output, input, type.
        /// </summary>
        private void SendSwitchFeedback(ushort output, ushort input, ushort type)
        {
            if (SwitchFeedback != null)
            {
                SwitchFeedback(this, new SimplPlusEvent(new List<ushort> { output, input, type }));
            }
        }

        /// <summary>
        /// Direction is "OUT" for RX devices and "IN" for TX devices, as handleNotifySerial chooses
        /// it.
        /// </summary>
        private void SendSerialDataFeedback(string direction, ushort id, string msg)
        {
            if (SerialDataFeedback != null)
            {
                SerialDataFeedback(this, new SimplPlusEvent(new List<string> { direction, msg },
                                                            new List<ushort> { id }));
            }
        }

        /// <summary>
        /// Reads the "_matrixSettings" key from the "Liberty_Arranger" store. If it is missing or
        /// empty, the dictionary from the field initialiser stays in place; a parse failure is
        /// logged and leaves it in place too.
        /// </summary>
        private void _loadDataFromStore()
        {
            using (DataStore ds = new DataStore("Liberty_Arranger"))
            {
                String strJson;
                ds.GetString("_matrixSettings", out strJson);

                if (!string.IsNullOrEmpty(strJson))
                {
                    try
                    {
                        _matrixSettings = JsonConvert.DeserializeObject<TSDictionary<ushort, OutputSetting>>(strJson);
                    }
                    catch (Exception ex)
                    {
                        DBG.e("Could not DeserializeObject {0}", ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the whole settings dictionary as one JSON string each time. Every caller runs
        /// this inside its Acquire block right after a change. A failure is logged, and the change
        /// then exists in memory only.
        /// </summary>
        private void _saveDataToStore()
        {
            using (DataStore ds = new DataStore("Liberty_Arranger"))
            {
                try
                {
                    var strJson = JsonConvert.SerializeObject(_matrixSettings);
                    ds.SetString ("_matrixSettings", strJson);
                }
                catch (Exception ex)
                {
                    DBG.e("Could not _saveDataToStore {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sent from ConnectionStateChanged after each transition to connected. The reply matched
        /// by the pattern, everything after "get devices success" up to the carriage return, goes
        /// to _handleGetDevices.
        /// </summary>
        private void _getDevices()
        {
            const string msg = "get devices all\r";
            DBG.d("msg: " + msg);

            var handlers = new Dictionary<string, Action<string>> { { @"get devices success([^\r]*)\r", _handleGetDevices } };
            _msgHandler.SendMessage(msg, "GET_DEVICES_ALL", handlers);
        }

        /// <summary>
        /// Only logs the reply; used by commands whose acknowledgement needs no action.
        /// </summary>
        private void _handleDefault(string data)
        {
            DBG.v("_handleDefault: " + data);
        }

        private void _sendConfigurationFeedback(string status)
        {
            if (ConfigurationStatus != null)
            {
                ConfigurationStatus(this, new SimplPlusEvent(new List<string> { status }));
            }
        }

        /// <summary>
        /// Walks each double-quoted entry of the reply. An entry must read alias-mac with exactly
        /// one hyphen; entries with no hyphen or several hyphens are skipped without raising an
        /// error. For "RX3_Lobby-abc", the alias is RX3_Lobby, the output number 3 and the name
        /// Lobby. The RX device is stored under 3, its status and display status are requested, and
        /// OutputAdded is raised with Lobby and 3.
        /// </summary>
        private void _handleGetDevices(string data)
        {
            bool error = false;

            DBG.d("_handleGetDevices " + data);
            var devices = Regex.Match(data, @"""([^""]+)""");
            while (devices.Success)
            {
                string device = devices.Groups[1].Value;
                DBG.v("device: " + device);
                var aliasMac = Regex.Match(device, @"^([^-]+)-([^-]+)$");
                if (aliasMac.Success)
                {
                    string alias = aliasMac.Groups[1].Value;
                    string mac = aliasMac.Groups[2].Value;

                    DBG.v(String.Format("Alias: {0}, Mac : {1}", alias, mac));

                    // The RX and TX patterns are unanchored and case-sensitive, so an alias can
                    // match both and run both branches. The number must fit in a ushort or
                    // UInt16.Parse throws. A repeated number replaces the earlier device.
                    var rx = Regex.Match(alias, @"RX(\d+)_([a-zA-Z0-9]+)");
                    if (rx.Success)
                    {
                        var rxDevice = rx.Groups[1].Value;
                        var rxName = rx.Groups[2].Value;

                        DBG.v(String.Format("RX Device: {0}, Name : {1}, MAC: {2}", alias, rxName, mac));

                        // Requests are sent only after the device is stored, so the replies find
                        // it in the table.
                        _rxDevices[UInt16.Parse(rxDevice)] = new RxDevice(alias, rxName, mac);
                        _getStatus(alias);
                        _getDisplayStatus(alias);

                        // Settings are kept per output, so each output without any gets the default.
                        if (!_matrixSettings.ContainsKey(UInt16.Parse(rxDevice)))
                        {
                            SetFastConfig(1, 1, UInt16.Parse(rxDevice));
                        }

                        if (OutputAdded != null)
                        {
                            OutputAdded(this, new SimplPlusEvent(new List<string> { rxName },
                                                                 new List<ushort> { UInt16.Parse(rxDevice) }));
                        }
                        else
                        {
                            DBG.v("AliasExtractOutDelegate is null");
                        }
                    }

                    // A TX alias is stored as an input, and its status and video source state are
                    // requested before InputAdded is raised.
                    var tx = Regex.Match(alias, @"TX(\d+)_([a-zA-Z0-9]+)");
                    if (tx.Success)
                    {
                        var txDevice = tx.Groups[1].Value;
                        var txName = tx.Groups[2].Value;
                        UInt16 txDeviceInt = UInt16.Parse(txDevice);

                        DBG.v(String.Format("TX Device: {0}, Name : {1}, MAC: {2}", alias, txName, mac));

                        _txDevices[txDeviceInt] = new TxDevice(alias, txName, mac);
                        _getStatus(alias);
                        _getVideoStatus(alias);

                        if (InputAdded != null)
                        {
                            InputAdded(this, new SimplPlusEvent(new List<string> { txName },
                                                                new List<ushort> { UInt16.Parse(txDevice) }));
                        }
                        else
                        {
                            DBG.v("AliasExtractInDelegate is null");
                        }
                    }

                    // An alias matching neither pattern gets its own configuration message and
                    // holds back the summary below.
                    if (!tx.Success && !rx.Success)
                    {
                        _sendConfigurationFeedback(String.Format("Invalid Device Configuration : {0}", device));
                        error = true;
                    }
                }
                devices = devices.NextMatch();
            }

            // The summary is sent only when no entry was invalid, and it reports success only with
            // at least one TX and one RX. The tables are not cleared here, so the counts include
            // devices kept from earlier queries.
            if (!error)
            {
                if (_txDevices.Count > 0 && _rxDevices.Count > 0)
                {
                    _sendConfigurationFeedback(String.Format("Configuration Correct! TX Count : {0}, RX Count : {1}", _txDevices.Count, _rxDevices.Count));
                }
                else
                {
                    _sendConfigurationFeedback("No Devices found.");
                }
            }
        }

        /// <summary>
        /// For "RX3_Lobby" this sends "get status RX3_Lobby video 0\r". "decoder " is added before
        /// "video" only when the name holds both an RX&lt;n&gt;_ and a TX&lt;n&gt;_ part. A reply
        /// containing "success" reports the device online with 1, and any other reply reports 0.
        /// </summary>
        private void _getStatus(string name)
        {
            string msg = @"get status " + name + " ";
            var rxMatches = Regex.Match(name, @"RX(\d+)_");
            var txMatches = Regex.Match(name, @"TX(\d+)_");

            if (rxMatches.Success && txMatches.Success)
            {
                msg += @"decoder ";
            }

            msg += @"video 0" + "\r";

            DBG.v("msg: " + msg);
            var handlers = new Dictionary<string, Action<string>>
                           {
                               {
                                   @"get status([^\r]*)\r", data =>
                                                            {
                                                                DBG.v("received status: " + data);
                                                                _sendOnlineFeedback(name, data.Contains("success"));
                                                            }
                               }
                           };
            _msgHandler.SendMessage(msg, "GET_STATUS_" + name, handlers);
        }

        /// <summary>
        /// Sends "get display_status &lt;name&gt;\r". A reply containing "success true" reports
        /// hotplug 1 for the RX number in the name, and anything else reports 0.
        /// </summary>
        private void _getDisplayStatus(string name)
        {
            string msg = @"get display_status " + name + "\r";

            DBG.v("msg: " + msg);
            var handlers = new Dictionary<string, Action<string>>
                           {
                               {
                                   @"get display_status([^\r]*)\r", data =>
                                                                    {
                                                                        DBG.v("received display status: " + data);
                                                                        _sendDisplayStatusFeedback(name, data.Contains("success true"));
                                                                    }
                               }
                           };
            _msgHandler.SendMessage(msg, "GET_DISPLAY_STATUS_" + name, handlers);
        }

        /// <summary>
        /// Sends "get video_status &lt;name&gt;\r". A reply containing "success true" raises
        /// InputHotplug with 1 for the TX number, and anything else raises it with 0.
        /// </summary>
        private void _getVideoStatus(string name)
        {
            string msg = @"get video_status " + name + "\r";

            DBG.v("msg: " + msg);
            var handlers = new Dictionary<string, Action<string>>
                           {
                               {
                                   @"get video_status([^\r]*)\r", data =>
                                                                  {
                                                                      DBG.v("received video status: " + data);
                                                                      _sendVideoSourceFeedback(name, data.Contains("success true"));
                                                                  }
                               }
                           };
            _msgHandler.SendMessage(msg, "GET_VIDEO_STATUS_" + name, handlers);
        }

        /// <summary>
        /// Aspect must be 1 to 3 and format 1 to 21. For example, SetFastConfig(2, 4, 5) stores
        /// fast mode, stretch and HD 1080p 60Hz for output 5 and saves them. Nothing is sent to the
        /// device; the setting takes effect at the next video switch of that output.
        /// </summary>
        public void SetFastConfig(ushort aspect, ushort format, ushort output)
        {
            DBG.i(String.Format("SetFastConfig - aspect : {0}, format : {1}, output: {2}", aspect, format, output));
            using (_matrixSettings.Acquire())
            {
                OutputSetting settings;
                // An existing setting is reused, so fields this mode does not set, such as
                // HdmiMode, survive.
                if (!_matrixSettings.TryGetValue(output, out settings))
                {
                    settings = new OutputSetting();
                }

                settings.VideoMode = VIDEO_MODE_FAST;
                settings.Aspect = ASPECTS[aspect-1];
                settings.Format = FAST_VIDEO_FORMATS[format-1];

                _matrixSettings[output] = settings;
                _saveDataToStore();
            }
        }


        /// <summary>
        /// Format must be 1 to 13. The stored aspect is kept, but _setVideoInput appends an aspect
        /// only in fast mode.
        /// </summary>
        public void SetSyncScaleConfig(ushort format, ushort output)
        {
            using (_matrixSettings.Acquire())
            {
                OutputSetting settings;
                if (!_matrixSettings.TryGetValue(output, out settings))
                {
                    settings = new OutputSetting();
                }

                settings.VideoMode = VIDEO_MODE_SYNC_SCALE;
                settings.Format = SYNC_SCALE_VIDEO_FORMATS[format-1];

                _matrixSettings[output] = settings;
                _saveDataToStore();
            }
        }

        /// <summary>
        /// Only the mode changes. Any stored format stays but is not sent, because a size is
        /// appended only for fast and sync_scale.
        /// </summary>
        public void SetSyncConfig(ushort output)
        {
            DBG.d("sync mode output " + output);
            using (_matrixSettings.Acquire())
            {
                OutputSetting settings;
                if (!_matrixSettings.TryGetValue(output, out settings))
                {
                    settings = new OutputSetting();
                }

                settings.VideoMode = VIDEO_MODE_SYNC;
                _matrixSettings[output] = settings;
                _saveDataToStore();
            }
        }

        /// <summary>
        /// Mode must be 1 to 3. Only HdmiMode changes, and it is used at the next digital audio
        /// switch of that output.
        /// </summary>
        public void SetHdmiConfig(ushort mode, ushort output)
        {
            using (_matrixSettings.Acquire())
            {
                OutputSetting settings;
                if (!_matrixSettings.TryGetValue(output, out settings))
                {
                    settings = new OutputSetting();
                }

                settings.HdmiMode = HDMI_MODES[mode-1];
                _matrixSettings[output] = settings;
                _saveDataToStore();
            }
        }

        /// <summary>
        /// Sends only when both numbers are known devices; otherwise nothing happens. Input 1 to
        /// output 2 sends "join audio_a &lt;TX1 alias&gt; &lt;RX2 alias&gt;\r".
        /// </summary>
        private void _setAnalogAudioInput(ushort input, ushort output)
        {
            if (_rxDevices.ContainsKey(output) && _txDevices.ContainsKey(input))
            {
                var rxDevice = _rxDevices[output];
                var txDevice = _txDevices[input];

                var handlers = new Dictionary<string, Action<string>>
                               {
                                   {
                                       @"join [^\r]*\r", _handleDefault
                                   }
                               };

                string msg = "join audio_a " + txDevice.DeviceAlias + " " + rxDevice.DeviceAlias + "\r";

                _msgHandler.SendMessage(msg, "JOIN_AUDIO_A_" + output, handlers);
            }
        }

        /// <summary>
        /// Same lookup rule as the audio joins, but the join kind is usb.
        /// </summary>
        private void _setUsbInput(ushort input, ushort output)
        {
            if (_rxDevices.ContainsKey(output) && _txDevices.ContainsKey(input))
            {
                var rxDevice = _rxDevices[output];
                var txDevice = _txDevices[input];

                var handlers = new Dictionary<string, Action<string>>
                               {
                                   {
                                       @"join [^\r]*\r", _handleDefault
                                   }
                               };

                var msg = string.Format("join usb {0} {1}\r", txDevice.DeviceAlias, rxDevice.DeviceAlias);

                _msgHandler.SendMessage(msg, "JOIN_USB_" + output, handlers);
            }
        }

        /// <summary>
        /// Same as the analog join but with audio_d. SingleSwitch follows it with the decoder
        /// source commands.
        /// </summary>
        private void _setDigitalAudioInput(ushort input, ushort output)
        {
            if (_rxDevices.ContainsKey(output) && _txDevices.ContainsKey(input))
            {
                var rxDevice = _rxDevices[output];
                var txDevice = _txDevices[input];

                var handlers = new Dictionary<string, Action<string>>
                               {
                                   {
                                       @"join [^\r]*\r", _handleDefault
                                   }
                               };

                string msg = "join audio_d " + txDevice.DeviceAlias + " " + rxDevice.DeviceAlias + "\r";

                _msgHandler.SendMessage(msg, "JOIN_AUDIO_D_" + output, handlers);
            }
        }

        /// <summary>
        /// Builds the join from the stored settings of the output. With no settings, or with a null
        /// VideoMode, it logs a warning and sends nothing.
        /// </summary>
        private void _setVideoInput(ushort input, ushort output)
        {
            if (_rxDevices.ContainsKey(output) && _txDevices.ContainsKey(input))
            {
                var rxDevice = _rxDevices[output];
                var txDevice = _txDevices[input];

                if (_matrixSettings.ContainsKey(output))
                {
                    OutputSetting settings = _matrixSettings[output];

                    if (settings.VideoMode != null)
                    {
                        string msg = string.Format("join {0} {1} {2}",
                            settings.VideoMode,
                            txDevice.DeviceAlias,
                            rxDevice.DeviceAlias);

                        // The aspect word is added only in fast mode, and only for stretch or
                        // crop.
                        if (settings.VideoMode == VIDEO_MODE_FAST &&
                            (settings.Aspect == ASPECT_STRETCH || settings.Aspect == ASPECT_CROP))
                        {
                            msg += " " + settings.Aspect;
                        }

                        // Fast mode with crop and UHD 2160p 60Hz gives "join fast <tx> <rx> crop
                        // size 3840 2160 60\r". Sync mode gives just "join sync <tx> <rx>\r". The
                        // frame rate is added only when FPS is not null.
                        if (settings.VideoMode == VIDEO_MODE_FAST || settings.VideoMode == VIDEO_MODE_SYNC_SCALE)
                        {
                            if (settings.Format != null)
                            {
                                msg += " size " + settings.Format.X + " " + settings.Format.Y;

                                if (settings.Format.FPS != null)
                                {
                                    msg += " " + settings.Format.FPS;
                                }
                            }
                        }

                        msg += "\r";

                        DBG.v("msg: " + msg);

                        var handlers = new Dictionary<string, Action<string>>
                                        {
                                            {
                                                @"join [^\r]*\r", _handleDefault
                                            }
                                        };

                        _msgHandler.SendMessage(msg, "JOIN_VIDEO" + output, handlers);
                    }
                    else
                    {
                        DBG.w("video mode is null for output " + output);
                    }
                }
                else
                {
                    DBG.w("No matrix settings for output: " + output);
                }
            }
        }

        /// <summary>
        /// Sends "set audio_out &lt;rx alias&gt; &lt;mode&gt;\r" when the output is a known RX
        /// device.
        /// </summary>
        private void _setDecoderAnalogAudioSource(ushort output, string mode)
        {
            if (_rxDevices.ContainsKey(output))
            {
                var rxDevice = _rxDevices[output];

                var handlers = new Dictionary<string, Action<string>>
                                {
                                    {
                                        @"audio_out[^\r]*\r", _handleDefault
                                    }
                                };

                string msg = "set audio_out " + rxDevice.DeviceAlias + " " + mode + "\r";

                _msgHandler.SendMessage(msg, "SET_AUDIO_OUT_" + output , handlers);
            }
        }

        /// <summary>
        /// Sends "set audio_source &lt;rx alias&gt; &lt;source&gt;\r" when the output is a known RX
        /// device.
        /// </summary>
        private void _setDecoderHdmiAudioSource(ushort output, string audioSource)
        {
            if (_rxDevices.ContainsKey(output))
            {
                var rxDevice = _rxDevices[output];

                var handlers = new Dictionary<string, Action<string>>
                                {
                                    {
                                        @"audio_source[^\r]*\r", _handleDefault
                                    }
                                };

                string msg = "set audio_source " + rxDevice.DeviceAlias + " " + audioSource + "\r";

                _msgHandler.SendMessage(msg, "SET_AUDIO_SOURCE_" + output, handlers);
            }
        }

        /// <summary>
        /// Note the argument order, output before input, which the private helpers reverse. A
        /// switchType outside 1 to 4 matches no case and sends nothing.
        /// </summary>
        public void SingleSwitch(ushort output, ushort input, ushort switchType)
        {
            DBG.d(String.Format("Execute SingleSwitch - output : {0}, input : {1}, type : {2}", output, input, switchType));
			
			OutputSetting settings;

            switch (switchType)
            {
                // After the analog join, both decoder audio outputs are set to "analog".
                case ANALOG_AUDIO: DBG.v("switch audio to analog input " + input);
                    _setAnalogAudioInput(input, output);

                    _setDecoderAnalogAudioSource(output, DECODER_ANALOG_FROM_ANALOG);
                    _setDecoderHdmiAudioSource(output, DECODER_HDMI_FROM_ANALOG);

                    break;

                // After the digital join, audio_out is set to "hdmi_2". audio_source is set to the
                // stored HDMI mode only if the output has one; otherwise it is left as it was.
                case DIGITAL_AUDIO: DBG.v("switch digital to analog input " + input);
                    _setDigitalAudioInput(input, output);

                    _setDecoderAnalogAudioSource(output, DECODER_ANALOG_FROM_HDMI);

                    if (_matrixSettings.ContainsKey(output))
                    {
                        settings = _matrixSettings[output];
                        if (settings.HdmiMode != null)
                        {
                            _setDecoderHdmiAudioSource(output, settings.HdmiMode);
                        }
                    }

                    break;

                case VIDEO: DBG.v("switch video to analog input " + input);
                    _setVideoInput(input, output);
                    break;

                case USB: DBG.v("switch usb to input " + input);
                    _setUsbInput(input, output);
                    break;
            }
        }

        /// <summary>
        /// Direction must be exactly "IN" or "OUT", compared case-sensitively. IN targets a TX
        /// device and OUT an RX device. The data is wrapped in double quotes unchanged, so "hi" to
        /// TX1 sends "send serial &lt;TX1 alias&gt; \"hi\"\r". An unknown id sends nothing.
        /// </summary>
        public void SendSerialData(string direction, ushort id, string data)
        {
            var handlers = new Dictionary<string, Action<string>>
                                {
                                    {
                                        @"serial[^\r]*\r", _handleDefault
                                    }
                                };

            const string IN = "IN";
            const string OUT = "OUT";

            if (direction == IN)
            {
                if (_txDevices.ContainsKey(id))
                {
                    var txDevice = _txDevices[id];
                    var msg = "send serial " + txDevice.DeviceAlias + " \"" + data + "\"\r";

                    _msgHandler.SendMessage(msg, "SEND_SERIAL_" + txDevice.DeviceAlias, handlers);
                }
            }
            else if (direction == OUT)
            {
                if (_rxDevices.ContainsKey(id))
                {
                    var rxDevice = _rxDevices[id];
                    var msg = "send serial " + rxDevice.DeviceAlias + " \"" + data + "\"\r";

                    _msgHandler.SendMessage(msg, "SEND_SERIAL_" + rxDevice.DeviceAlias, handlers);
                }
            }
            else
            {
                DBG.w("invalid serial send direction");
            }
        }

        /// <summary>
        /// Uses the same direction rule as SendSerialData, but every whitespace character is
        /// removed from the data: "12 34\t56" is sent as "123456". The expected reply is "send ir
        /// success".
        /// </summary>
        public void SendIRData(string direction, ushort id, string data)
        {
            var handlers = new Dictionary<string, Action<string>>
                                {
                                    {
                                        @"send ir success\r", _handleDefault
                                    }
                                };

            const string IN = "IN";
            const string OUT = "OUT";

            if (direction == IN)
            {
                if (_txDevices.ContainsKey(id))
                {
                    var txDevice = _txDevices[id];
                    var msg = "send ir " + txDevice.DeviceAlias + " " + Regex.Replace(data, @"\s+", "") + "\r";

                    _msgHandler.SendMessage(msg, "SEND_IR_" + txDevice.DeviceAlias, handlers);
                }
            }
            else if (direction == OUT)
            {
                if (_rxDevices.ContainsKey(id))
                {
                    var rxDevice = _rxDevices[id];
                    var msg = "send ir " + rxDevice.DeviceAlias + " " + Regex.Replace(data, @"\s+", "") + "\r";

                    _msgHandler.SendMessage(msg, "SEND_IR_" + rxDevice.DeviceAlias, handlers);
                }
            }
            else
            {
                DBG.w("invalid IR send direction");
            }
        }

        /// <summary>
        /// The preset name is sent verbatim, with no device lookup.
        /// </summary>
        public void LoadPreset(string presetName)
        {
            DBG.v("Load preset " + presetName);

            var handlers = new Dictionary<string, Action<string>>
                            {
                                {
                                    @"preset load [^\r]*\r", _handleDefault
                                }
                            };

            var msg = "preset load " + presetName + "\r";
            DBG.v("msg: " + msg);
            _msgHandler.SendMessage(msg, "LOAD_PRESET_" + presetName, handlers);
        }

        /// <summary>
        /// Only RX devices are targets. The command text is sent verbatim after the alias.
        /// </summary>
        public void SendCEC(ushort id, string cmd)
        {
            DBG.v("Send cec " + cmd);

            if (_rxDevices.ContainsKey(id))
            {
                var rxDevice = _rxDevices[id];

                var handlers = new Dictionary<string, Action<string>>
                            {
                                {
                                    @"cec [^\r]*\r", _handleDefault
                                }
                            };

                var msg = "send cec " + rxDevice.DeviceAlias + " " + cmd + "\r";

                _msgHandler.SendMessage(msg, "SEND_CEC_" + rxDevice.DeviceAlias, handlers);
            }
        }

        /// <summary>
        /// The text is sent exactly as given, without an added carriage return and without reply
        /// handlers. A null or empty command is ignored.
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
        /// "notify network 'RX2_a' true" reports output 2 online with 1. The pattern is anchored at
        /// the end, and any state word other than exactly "true" gives 0. Names are \w+, so a name
        /// with a hyphen does not match.
        /// </summary>
        internal void handleNotifyNetwork(string data)
        {
            DBG.d("handleNotifyNetwork() " + data);
            var network = Regex.Match(data, @"notify network\s+'(\w+)'\s+(\w+)$", RegexOptions.IgnoreCase);
            if (network.Success)
            {
                string device = network.Groups[1].Value;
                string state = network.Groups[2].Value;

                DBG.v(string.Format("notify network device: {0} state: {1}", device, state));
                _sendOnlineFeedback(device, state == "true");
            }
        }

        /// <summary>
        /// Matches case-insensitively. A name holding both an RX and a TX number raises both
        /// events, and a name with neither raises nothing. The number must fit in a ushort.
        /// </summary>
        internal void _sendOnlineFeedback(string name, bool state)
        {
            UInt16 value = state ? (UInt16)1 : (UInt16)0;

            var rx = Regex.Match(name, @"RX(\d+)", RegexOptions.IgnoreCase);
            if (rx.Success)
            {
                var rxIndex = UInt16.Parse(rx.Groups[1].Value);
                if (OutputOnlineState != null)
                {
                    OutputOnlineState(this, new SimplPlusEvent(new List<ushort> { rxIndex, value }));
                }
            }

            var tx = Regex.Match(name, @"TX(\d+)", RegexOptions.IgnoreCase);
            if (tx.Success)
            {
                var txIndex = UInt16.Parse(tx.Groups[1].Value);
                if (InputOnlineState != null)
                {
                    InputOnlineState(this, new SimplPlusEvent(new List<ushort> { txIndex, value }));
                }
            }
        }

        /// <summary>
        /// "notify display 'RX2_a' true" reports hotplug 1 for output 2. Any state word containing
        /// "true" counts as 1.
        /// </summary>
        internal void handleNotifyDisplay(string data)
        {
            DBG.d("handleNotifyDisplay() " + data);
            var display = Regex.Match(data, @"notify display\s+'(\w+)'\s+(\w+)", RegexOptions.IgnoreCase);
            if (display.Success)
            {
                string device = display.Groups[1].Value;
                string state = display.Groups[2].Value;

                DBG.v(string.Format("notify display device: {0} state: {1}", device, state));
                _sendDisplayStatusFeedback(device, state.Contains("true"));
            }
        }

        /// <summary>
        /// Only RX names produce OutputHotplug; TX names are ignored.
        /// </summary>
        private void _sendDisplayStatusFeedback(string name, bool value)
        {
            UInt16 convertedValue = value ? (UInt16)1 : (UInt16)0;

            var rx = Regex.Match(name, @"RX(\d+)", RegexOptions.IgnoreCase);
            if (rx.Success)
            {
                var rxIndex = UInt16.Parse(rx.Groups[1].Value);
                if (OutputHotplug != null)
                {
                    OutputHotplug(this, new SimplPlusEvent(new List<ushort> { rxIndex, convertedValue }));
                }
            }
        }

        /// <summary>
        /// "notify source 'TX1_a' true" raises InputHotplug with 1 for input 1.
        /// </summary>
        internal void handleNotifySource(string data)
        {
            DBG.d("handleNotifySource() " + data);
            var source = Regex.Match(data, @"notify source\s+'(\w+)'\s+(\w+)", RegexOptions.IgnoreCase);
            if (source.Success)
            {
                string device = source.Groups[1].Value;
                string state = source.Groups[2].Value;

                DBG.v(string.Format("notify source device: {0} state: {1}", device, state));
                _sendVideoSourceFeedback(device, state.Contains("true"));
            }
        }

        /// <summary>
        /// Only TX names produce InputHotplug; RX names are ignored.
        /// </summary>
        private void _sendVideoSourceFeedback(string name, bool value)
        {
            UInt16 convertedValue = value ? (UInt16)1 : (UInt16)0;

            var tx = Regex.Match(name, @"TX(\d+)", RegexOptions.IgnoreCase);
            if (tx.Success)
            {
                var txIndex = UInt16.Parse(tx.Groups[1].Value);
                if (InputHotplug != null)
                {
                    InputHotplug(this, new SimplPlusEvent(new List<ushort> { txIndex, convertedValue }));
                }
            }
        }

        /// <summary>
        /// "notify stream 'RX2_a' 'TX1_b' audio_a" gives SwitchFeedback(2, 1, 1). The quotes around
        /// the second name are optional, so a bare null also matches.
        /// </summary>
        internal void handleNotifyStream(string data)
        {
            DBG.d("handleNotifyStream() " + data);
            var stream = Regex.Match(data, @"notify stream\s+'(\w+)'\s+'?(\w+)'?\s+(.*)$", RegexOptions.IgnoreCase);
            if (stream.Success)
            {
                string rxDevice = stream.Groups[1].Value;
                string txDevice = stream.Groups[2].Value;
                string mode = stream.Groups[3].Value;

                DBG.v(string.Format("notify stream rx: {0} tx: {1} mode: {2}", rxDevice, txDevice, mode));

                var rx = Regex.Match(rxDevice, @"RX(\d+)", RegexOptions.IgnoreCase);
                if (rx.Success)
                {
                    ushort output = UInt16.Parse(rx.Groups[1].Value);
                    ushort input = 0;
                    // A TX of "null", or one with no TX number, leaves the input at 0, and then no
                    // feedback is sent.
                    if (txDevice != "null")
                    {
                        var tx = Regex.Match(txDevice, @"TX(\d+)", RegexOptions.IgnoreCase);
                        if (tx.Success)
                        {
                            input = UInt16.Parse(tx.Groups[1].Value);
                        }
                    }

                    if (input > 0)
                    {
                        const ushort INPUT_TYPE_ANALOG_AUDIO = 1;
                        const ushort INPUT_TYPE_HDMI_AUDIO = 2;
                        const ushort INPUT_TYPE_VIDEO = 3;
                        const ushort INPUT_TYPE_USB = 4;
                        // The mode is compared exactly. Anything other than audio_a, audio_d or
                        // usb is reported as video (3).
                        if (mode == "audio_a")
                        {
                            SendSwitchFeedback(output, input, INPUT_TYPE_ANALOG_AUDIO);
                        }
                        else if (mode == "audio_d")
                        {
                            SendSwitchFeedback(output, input, INPUT_TYPE_HDMI_AUDIO);
                        }
                        else if (mode == "usb")
                        {
                            SendSwitchFeedback(output, input, INPUT_TYPE_USB);
                        }
                        else
                        {
                            SendSwitchFeedback(output, input, INPUT_TYPE_VIDEO);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Everything after the quoted name becomes the data. RX devices report "OUT" and TX
        /// devices "IN", the same directions SendSerialData takes.
        /// </summary>
        internal void handleNotifySerial(string data)
        {
            DBG.d("handleNotifySerial() " + data);
            var serial = Regex.Match(data, @"notify serial\s+'(\w+)'\s+(.*)$", RegexOptions.IgnoreCase);
            if (serial.Success)
            {
                string device = serial.Groups[1].Value;
                string serialData = serial.Groups[2].Value;
                DBG.v(string.Format("notify serial device: {0} data: {1}", device, data));

                var rx = Regex.Match(device, @"RX(\d+)", RegexOptions.IgnoreCase);
                if (rx.Success)
                {
                    var rxIndex = UInt16.Parse(rx.Groups[1].Value);
                    SendSerialDataFeedback("OUT", rxIndex, serialData);
                }

                var tx = Regex.Match(device, @"TX(\d+)", RegexOptions.IgnoreCase);
                if (tx.Success)
                {
                    var txIndex = UInt16.Parse(tx.Groups[1].Value);
                    SendSerialDataFeedback("IN", txIndex, serialData);
                }
            }
        }

        #region IJanusCws Members

        /// <summary>
        /// The path comes from RegisterCws in the constructor; the route is fixed.
        /// </summary>
        public string CwsPath { get { return _cwsPath; } }

        public string CwsRoute { get { return "/liberty_arranger"; } }

        public VideoSettings _videoSettings;

        private bool _disposed;
        private JanusCwsHelper _jcws;
        private string _cwsPath;
        private WebviewRequestHandler _webviewRequestHandler;
        private ApiRequestHandler _apiRequestHandler;
        private static Arranger _arranger;
        /// <summary>
        /// Set by CreateTCPConnection, which has to run before any method that sends a command.
        /// </summary>
        private CustomMessageHandler _msgHandler;

        /// <summary>
        /// Sets the HTTP status and writes the body text.
        /// </summary>
        private void writeContextResponse(global::Crestron.SimplSharp.WebScripting.HttpCwsContext context, int statusCode, string response)
        {
            context.Response.StatusCode = statusCode;
            context.Response.Write(response, true);
        }

        /// <summary>
        /// Every response allows any origin, so browser pages served elsewhere can read it.
        /// </summary>
        public void HandleCwsContext(global::Crestron.SimplSharp.WebScripting.HttpCwsContext context)
        {
            DBG.d(string.Format("Liberty Handling : {0}", context.Request.Path));

            context.Response.Headers.Add("Access-Control-Allow-Origin", "*");

            // The first occurrence of the registered path is removed; without one, the whole path
            // is used. "<path>/api/outputs" becomes "api/outputs" and is routed to the API
            // handler.
            var routeStart = context.Request.Path.IndexOf(_cwsPath);
            var requestPath = routeStart < 0 ? context.Request.Path : context.Request.Path.Remove(routeStart, _cwsPath.Length);
            requestPath = requestPath.Trim('/');

            string[] path = requestPath.Split('/');
            // The first segment is compared case-insensitively, and only webview and api are
            // handled here.
            switch (path.First().ToLower())
            {
                case "webview":
                    if (_webviewRequestHandler == null)
                    {
                        writeContextResponse(context, 503, "Page Unavailable");
                        return;
                    }
                    else
                    {
                        _webviewRequestHandler.ProcessRequest(context);
                        return;
                    }
                case "api":
                    if (_apiRequestHandler == null)
                    {
                        writeContextResponse(context, 503, "Page Unavailable");
                        return;
                    }
                    else
                    {
                        _apiRequestHandler.ProcessRequest(context);
                        return;
                    }
                default:
                    break;
            }

            // Any other request is a debug setup if its last segment is "debug", and otherwise
            // gets 202 with an empty body. An empty path splits into one empty segment and gets
            // 202.
            if (path.Last().ToLower() == "debug")
            {
                DBG.BroadcastSetupFromContext(context);
            }
            else
            {
                writeContextResponse(context, 202, string.Empty);
            }
        }

        #endregion
    }
}
