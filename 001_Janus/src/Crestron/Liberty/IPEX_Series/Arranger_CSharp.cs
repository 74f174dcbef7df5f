using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Net.Sockets;
using System.Security;
using Crestron;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json;

using Janus.Crestron.Liberty;
using Janus.Crestron.Liberty.IPEX_Series;
using Janus.Debug;
using Janus.Discovery;
using Janus.Utils;
using SimplPlusEvent = Janus.Crestron.Liberty.IPEX6000.SimplPlusEvent;
using VideoSettings = Janus.Crestron.Liberty.IPEX6000.VideoSettings;

namespace Janus.Crestron.Liberty.IPEX_Series
{
    class Model_IPEX5100 : Model_Base
    {
        public override string Name
        {
            get {
                return "IPEX5100";
            }
        }

        public override int InputCount { get {
                return 64;
            }  }
                
        public override int OutputCount { get {
                return 64;
            }}
        public override bool ResolutionSetFeature {
            get {
                return true;
            }
        }
        public override bool VolumeFeature {
            get {
                return true;
            }
        }

        public override bool NonAsync {
            get {
                return true;
            }
        }

        public override Dictionary<int, string> Resolutions
        {
            get {
                // A new dictionary is built on every read, so callers can change their copy
                // without affecting others.
                return new Dictionary<int, string> {
                { 1, "Original" },
                { 2, "Auto" },
                { 3, "size 2160p60" },
                { 4, "size 2160p50" },
                { 5, "size 2160p30" },
                { 6, "size 1080p60" },
                { 7, "size 1080p50" },
                { 8, "size 720p60" },
                { 9, "size 720p50" }
                };
            }
        }

        public override void GetStatusCmd(string name, out string cmd)
        {
            DBG.d("GetStatusCmd 5100");
            string msg = "get status " + name + " ";

            // The names match only when both an RX and a TX marker with digits and an underscore
            // appear, so the variable names are swapped relative to their patterns but the test is
            // symmetric.
            Match txMatch = Regex.Match(name, @"RX(\d+)_");
            Match rxMatch = Regex.Match(name, @"TX(\d+)_");
            // Only such combined names get the "decoder" word; every other name yields "get status
            // <name> video".
            if (txMatch.Success && rxMatch.Success)
            {
                msg += "decoder ";
            }
            cmd = msg + "video\r";
            // This logs the message without the trailing "video\r" part that goes into cmd.
            DBG.v("msg: " + msg);
        }

        public override void GetAnalogAudioInputCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join audio {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetAnalogAudioLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave audio {0} \r", rxDevice);
        }

        public override void GetUSBSwitchCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join usb {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetUSBLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("Leave usb {0}\r", rxDevice);
        }

        public override void GetUSBEXTLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave usb_ext {0}\r", rxDevice);
        }

        public override void GetUSBEXTSwitchCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join usb_ext {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetVideoSwitchCmd(string txDevice, string rxDevice, OutputSetting settings, out string cmd)
        {
            // The resolution text is appended as given, with a leading space, only when the
            // settings carry one.
            cmd = String.Format("join video {0} {1}", txDevice, rxDevice);
            if (!string.IsNullOrEmpty(settings.Resolution))
            {
                cmd += string.Format(" {0}", settings.Resolution); 
            }
            cmd += "\r";
        }

        public override void GetVideoLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("Leave video {0}\r", rxDevice);
        }

        public override void GetSendSerialCmd(string device, string data, out string cmd)
        {
            byte[] d = Encoding.UTF8.GetBytes(data);
            // Each UTF-8 byte becomes a lowercase \xNN escape; BitConverter puts no separator
            // before the first byte, so that one gets its prefix here. For "AB" this gives
            // "\x41\x42".
            string value = "\\x" + BitConverter.ToString(d).Replace("-", "\\x").ToLower();
            cmd = String.Format("send serial {0} \"{1}\"\r", device, value);
        }

        public override bool ProcessDeviceList(string data, Action<string> configurationFeedback, out Dictionary<ushort, TxDevice> txDevices, out Dictionary<ushort, RxDevice> rxDevices)
        {
            bool hasBadDevice = false;
            txDevices = new Dictionary<ushort, TxDevice>();
            rxDevices = new Dictionary<ushort, RxDevice>();

            // The list is a flat JSON object of alias to MAC; a non-string value or malformed JSON
            // throws here and nothing is returned.
            Dictionary<string, string> data_map = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(data);

            foreach (var kvp in data_map)
            {
                DBG.d(String.Format("{0} : {1}", kvp.Key, kvp.Value));
                string aliasTxt = kvp.Key;
                string mac = kvp.Value;
                DBG.v(String.Format("Alias: {0}, Mac : {1}", aliasTxt, mac));

                // The pattern is not anchored, so an alias containing both an RX and a TX token is
                // added to both dictionaries.
                Match rxMatch = Regex.Match(aliasTxt, @"RX(\d+)_([a-zA-Z0-9]+)");
                if (rxMatch.Success == true)
                {
                    string index = rxMatch.Groups[1].Value;
                    string rxName = rxMatch.Groups[2].Value;
                    DBG.v(String.Format("RX Device: {0}, Name : {1}, MAC: {2}", aliasTxt, rxName, mac));

                    // A later alias with the same index replaces an earlier one; an index above
                    // 65535 makes ushort.Parse throw.
                    rxDevices[ushort.Parse(index)] = new RxDevice(aliasTxt, rxName, mac);
                }
                
                Match txMatch = Regex.Match(aliasTxt, @"TX(\d+)_([a-zA-Z0-9]+)");
                if (txMatch.Success == true)
                {
                    string index = txMatch.Groups[1].Value;
                    string rxName = txMatch.Groups[2].Value;
                    ushort idx = ushort.Parse(index);
                    DBG.v(String.Format("TX Device: {0}, Name : {1}, MAC: {2}", aliasTxt, rxName, mac));

                    txDevices[idx] = new TxDevice(aliasTxt, rxName, mac);
                }

                // Only aliases matching neither pattern are reported; the loop keeps going so
                // every bad alias gets its own feedback line.
                if (txMatch.Success == false && rxMatch.Success == false)
                {
                    configurationFeedback(String.Format("Invalid Device Configuration : {0}", aliasTxt));
                    hasBadDevice = true;
                }

            }
            // True means at least one alias was rejected; the dictionaries still hold every alias
            // that did match.
            return hasBadDevice;
        }

        public override VideoSettings GetVideoSettings()
        {
            return new VideoSettings(Resolutions);
        }
    }

    /// <summary>
    /// Serves static files for the local web page from the driver folder under the "webview"
    /// segment.
    /// </summary>
    class WebviewRequestHandler : IHttpCwsHandler
    {
        private const string API_PATH = "webview";
        private Debug.Debug DBG;

        private string _cwsPath = String.Empty;
        private string _driverPath = String.Empty;

        public string DriverPath
        {
            get
            {
                return _driverPath;
            }
            set
            {
                _driverPath = value;
            }
        }

        public WebviewRequestHandler(Debug.Debug dbg, string cwsPath)
        {
            DBG = dbg;

            // Stores the full prefix, such as "<cwsPath>/webview", so trimRequestPath can cut it
            // from incoming request paths.
            _cwsPath = string.Format("{0}/{1}", cwsPath, API_PATH);
        }

        public void ProcessRequest(HttpCwsContext context)
        {
            var method = context.Request.HttpMethod;
            switch (method) {
                case "GET":
                    string path = trimRequestPath(context.Request.Path);
                    string fileDirectory = string.Format("{0}/{1}/{2}", _driverPath, API_PATH, path);
                    DBG.i(String.Format("path : {0}", path));
                    DBG.i(String.Format("File Directory : {0}", fileDirectory));

                    // Until the driver path is set there is no folder to serve from, so every GET
                    // gets 503.
                    if (string.IsNullOrEmpty(_driverPath)) {
                        DBG.i(String.Format("WebviewRequestHandler - page not found, requestPath = {0}, fileDirectory = {1}", context.Request.Path, fileDirectory));
                        
                        context.Response.StatusCode = 503;
                        context.Response.Write("Page Unavailable", true);
                        return;
                    }

                    // A request for the bare prefix is redirected to index.html under the same
                    // URL.
                    if (string.IsNullOrEmpty(path)) {
                        DBG.d("WebviewRequestHandler - Redirecting to index.html");
                        string redirect = string.Format("{0}/index.html", context.Request.Url);

                        context.Response.StatusCode = 308;
                        context.Response.Redirect(redirect);
                        return;
                    }

                    // Any segment made only of two or more dots is refused, so a request cannot
                    // step above the webview folder.
                    if (hasParentSegment(path) || !File.Exists(fileDirectory)) {
                        DBG.i(String.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}, fileDirectory = {2}", path, context.Request.Path, fileDirectory));

                        context.Response.StatusCode = 404;
                        context.Response.Write("Page Not Found", true);
                        return;
                    }

                    if (path.EndsWith(".html")) 
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "text/html");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".json"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "application/json");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".js") || path.EndsWith(".js.map"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "text/javascript");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".css") || path.EndsWith(".css.map"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "text/css");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".png"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "image/png");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".jpg"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "image/jpeg");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".svg"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "image/svg+xml");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    // Font files are sent with the font type of their extension, e.g. font/woff2.
                    if (path.EndsWith(".ttf") || path.EndsWith(".woff") || path.EndsWith(".woff2") || path.EndsWith(".otf"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "font/" + path.Substring(path.LastIndexOf('.') + 1));
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    // An existing file with an extension not listed above is still answered with
                    // 404.
                    DBG.i(String.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}, fileDirectory = {2}", path, context.Request.Path, fileDirectory));
                    context.Response.StatusCode = 404;
                    context.Response.Write("Page Not Found", true);
                    return;
            }

            // Every method other than GET falls through the switch to 501.
            context.Response.StatusCode = 501;
            context.Response.Write(string.Format("{0} method not implemented!", method), true);
        }

        private static bool hasParentSegment(string path)
        {
            foreach (string segment in path.Split('/', '\\'))
            {
                string s = segment.Trim();
                // Whitespace is trimmed first, so " .. " also counts as a parent segment, while a
                // single "." does not.
                if (s.Length >= 2 && s.Trim('.').Length == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private string trimRequestPath(string input)
        {
            DBG.i(String.Format("trimRequestPath input : {0}", input));
            DBG.i(String.Format("trimRequestPath _cwsPath : {0}", _cwsPath));

            int startIndex = input.IndexOf(_cwsPath);
            // Only the first occurrence of the prefix is removed; if it is absent the whole path
            // is kept, then leading and trailing slashes are trimmed.
            string path = (startIndex < 0) ? input : input.Remove(startIndex, _cwsPath.Length);
            path = path.Trim(new char[] { '/' });

            return path;
        }
    }

    /// <summary>
    /// Bridges the Arranger singleton to the control program: its events become delegate calls, and
    /// its public methods pass straight through to the singleton.
    /// </summary>
    public class ArrangerComms
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(ArrangerComms).FullName);
        public event ReceiveDataHandler ReceiveSerialData;
        public event VolumeHandler OutputVolumeChanged;

        public string CwsPath { get { return Arranger.Instance().CwsPath; } }

        // This reads the shared Arranger's state, so all instances report the same value;
        // a link that has not reported yet is not connected.
        public bool Connected { get { return Arranger.Instance().Connected.GetValueOrDefault(); } }

        public delegate void IntAndStringDelegate(ushort int1, SimplSharpString str);
        public delegate void TwoIntParamDelegate(ushort int1, ushort value2);
        public delegate void ThreeIntParamDelegate(ushort int1, ushort int2, ushort int3);
        public delegate void FiveIntParamDelegate(ushort value1, ushort value2, ushort value3, ushort value4, ushort value5);
        public delegate void StringDelegate(SimplSharpString str);
        public delegate void ReceiveDataHandler(object o, SerialDataEventArgs e);
        public delegate void VolumeHandler(object o, OutputVolumeAttributesEventArgs e);

        public IntAndStringDelegate AliasExtractInDelegate { get; set; }
        public IntAndStringDelegate AliasExtractOutDelegate { get; set; }
        public ThreeIntParamDelegate SwitchFeedbackDelegate { get; set; }
        public TwoIntParamDelegate InputDetectFeedbackDelegate { get; set; }
        public TwoIntParamDelegate OutputDetectFeedbackDelegate { get; set; }
        public TwoIntParamDelegate InputOnlineFeedbackDelegate { get; set; }
        public TwoIntParamDelegate OutputOnlineFeedbackDelegate { get; set; }
        public TwoIntParamDelegate MuteFeedbackDelegate { get; set; }
        public IntAndStringDelegate ConnectionStateDelegate { get; set; }
        public StringDelegate ConfigurationStateDelegate { get; set; }

        /// <summary>
        /// Each instance subscribes to the shared singleton until it is disposed, so several
        /// instances all receive every event.
        /// </summary>
        public ArrangerComms()
        {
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
            Arranger.Instance().OutputVolumeChanged += ArrangerComms_OutputVolumeChanged;
            Arranger.Instance().MuteFeedback += ArrangerComms_MuteFeedback;

        }

        private void ArrangerComms_MuteFeedback(object sender, SimplPlusEvent e)
        {
            if(MuteFeedbackDelegate != null)
            {
                // Events without the expected count of values are dropped silently, so a malformed
                // event never reaches the delegate.
                if(e.ExpectIntegers(2))
                {
                    MuteFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_OutputVolumeChanged(object sender, OutputVolumeAttributesEventArgs e)
        {
            if(OutputVolumeChanged != null)
            {
                // A new args object is built so the sender seen by listeners is this wrapper, not
                // the singleton.
                OutputVolumeChanged(this, new OutputVolumeAttributesEventArgs(e.Output, e.Percent, e.Analog, e.Native));
            }
        }

        private void ArrangerComms_SerialDataFeedback(object sender, SimplPlusEvent e)
        {
            if(ReceiveSerialData != null)
            {
                if(e.ExpectStrings(2) && e.ExpectIntegers(1))
                {
                    ReceiveSerialData(this, new SerialDataEventArgs(e.Integers[0], e.Strings[0], e.Strings[1]));
                }
            }
        }

        private void ArrangerComms_OutputHotplug(object sender, SimplPlusEvent e)
        {
            if(OutputDetectFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    OutputDetectFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_InputHotplug(object sender, SimplPlusEvent e)
        {
            if(InputDetectFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    InputDetectFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_OutputOnlineState(object sender, SimplPlusEvent e)
        {
            if(OutputOnlineFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    OutputOnlineFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_InputOnlineState(object sender, SimplPlusEvent e)
        {
            if(InputOnlineFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    InputOnlineFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_SwitchFeedback(object sender, SimplPlusEvent e)
        {
            if(SwitchFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(3))
                {
                    SwitchFeedbackDelegate(e.Integers[0], e.Integers[1], e.Integers[2]);
                }
            }
        }

        private void ArrangerComms_OutputAdded(object sender, SimplPlusEvent e)
        {
            if(AliasExtractOutDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                AliasExtractOutDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_InputAdded(object sender, SimplPlusEvent e)
        {
            if(AliasExtractInDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                AliasExtractInDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_ConnectionStatus(object sender, SimplPlusEvent e)
        {
            if(ConnectionStateDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                ConnectionStateDelegate(e.Integers.First(), e.Strings.First());
            }
        }
        private void ArrangerComms_ConfigurationStatus(object sender, SimplPlusEvent e)
        {
            if(ConfigurationStateDelegate != null && e.ExpectStrings(1))
            {
                ConfigurationStateDelegate(e.Strings.First());
            }
        }

        public void ConsoleCommand(SimplSharpString cmdString)
        {
            Arranger.Instance().ConsoleCommand(cmdString);
        }

        public void SetModel(ushort model)
        {
            // The number is cast straight to the enum, so the caller must pass a value that
            // ModelID defines.
            Arranger.Instance().SetModel((Arranger.ModelID)model);
        }

        bool _tcpCreated = false;
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            // The connection is created once per instance; later calls, even with another address
            // or port, are ignored.
            if(!_tcpCreated)
            {
                Arranger.Instance().CreateTCPConnection(Ip_Address, Port);
                _tcpCreated = true;
            }
        }

        public void SingleSwitch(ushort output, ushort input, ushort switchType)
        {
            Arranger.Instance().SingleSwitch(output, input, switchType);
        }

        public void SetOutputVolume(ushort output, ushort volume)
        {
            Arranger.Instance().SetOutputVolume(output, volume);
        }

        public void SetFastConfig(ushort aspect, ushort format, ushort output)
        {
            Arranger.Instance().SetFastConfig(aspect, format, output);
        }

        public void SetSyncScaleConfig(ushort format, ushort output)
        {
            Arranger.Instance().SetSyncScaleConfig(format, output);
        }

        public void SetSyncConfig(ushort output)
        {
            Arranger.Instance().SetSyncConfig(output);
        }

        public void SetHdmiConfig(ushort mode, ushort output)
        {
            Arranger.Instance().SetHdmiConfig(mode, output);
        }

        public void SetResolutionConfig(ushort mode, ushort output)
        {
            Arranger.Instance().SetResolutionConfig(mode, output);
        }

        public void SendSerialData(string direction, ushort id, string data)
        {
            Arranger.Instance().SendSerialData(direction, id, data);
        }

        public void SendIRData(string direction, ushort id, string data)
        {
            Arranger.Instance().SendIRData(direction, id, data);
        }

        public void LoadPreset(string presetName)
        {
            Arranger.Instance().LoadPreset(presetName);
        }

        public void SendCEC(ushort id, string cmd)
        {
            Arranger.Instance().SendCEC(id, cmd);
        }

        public void CustomCommand(string cmd)
        {
            Arranger.Instance().CustomCommand(cmd);
        }
        
        bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void IncreaseOutputVolume(ushort output, ushort step)
        {
            Arranger.Instance().IncreaseOutputVolume(output, step);
        }

        public void DecreaseOutputVolume(ushort output, ushort step)
        {
            Arranger.Instance().DecreaseOutputVolume(output, step);
        }

        public void SetOutputAnalogVolume(ushort output, ushort vol)
        {
            Arranger.Instance().SetOutputAnalogVolume(output, vol);
        }

        public void rebootAllDevices()
        {
            Arranger.Instance().rebootAllDevices();
        }

        public void rebootAllOutputs()
        {
            Arranger.Instance().rebootAllOutputs();
        }

        public void rebootAllInputs()
        {
            Arranger.Instance().rebootAllInputs();
        }

        public void rebootTX(ushort index)
        {
            Arranger.Instance().rebootTX(index);
        }

        public void rebootRX(ushort index)
        {
            Arranger.Instance().rebootRX(index);
        }

        public void EncoderAudioSourceHDMI(ushort index)
        {
            Arranger.Instance().EncoderAudioSourceHDMI(index);
        }

        public void EncoderAudioSourceAuto(ushort index)
        {
            Arranger.Instance().EncoderAudioSourceAuto(index);
        }

        public void EncoderAudioSourceAnalog(ushort index)
        {
            Arranger.Instance().EncoderAudioSourceAnalog(index);
        }

        public void DecoderAudioSourceHDMISync(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceHDMISync(index);
        }

        public void DecoderAudioSourceHDMIDownmixAudio(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceHDMIDownmixAudio(index);
        }

        public void DecoderAudioSourceHDMIMultichannelAudio(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceHDMIMultichannelAudio(index);
        }

        public void DecoderAudioSourceAnalog(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceAnalog(index);
        }

        public void MuteOn(ushort index)
        {
            Arranger.Instance().MuteOn(index);
        }

        public void MuteOff(ushort index)
        {
            Arranger.Instance().MuteOff(index);
        }

        /// <summary>
        /// The shared Arranger is disposed, which closes its link, and this instance's handlers
        /// leave it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (! _disposed)
            {
                // Note disposing has been done
                _disposed = true;
                Arranger.Instance().Dispose();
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
                Arranger.Instance().OutputVolumeChanged -= ArrangerComms_OutputVolumeChanged;
                Arranger.Instance().MuteFeedback -= ArrangerComms_MuteFeedback;
            }
        }

        public void SetDriverPath(string driverPath)
        {
            Arranger.Instance().DriverPath = driverPath;
        }
    }
}
