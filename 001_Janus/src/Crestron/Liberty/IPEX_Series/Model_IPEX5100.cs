/*
 * Supplies the IPEX5100 model's fixed values and its text command formats to the Model_Base
 * contract. The fixed values are 64 inputs and 64 outputs, resolution and volume support, and a
 * nine-entry resolution table. Each command builder returns its string through an out parameter,
 * and each ends in a carriage return. ProcessDeviceList turns the device's JSON object of aliases
 * and MACs into TX and RX dictionaries keyed by the number inside each alias. The class keeps no
 * fields, so no call depends on an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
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

        /// <summary>
        /// A new dictionary is built on every read, so a caller may change its copy without
        /// affecting later reads. Keys run from 1 to 9.
        /// </summary>
        public override Dictionary<int, string> Resolutions
        {
            get {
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
            // The trailing space lets "decoder " or "video" follow directly. For "RX1_a TX2_b" the
            // result is "get status RX1_a TX2_b decoder video\r".
            string msg = "get status " + name + " ";

            // The names match only when both an RX and a TX marker with digits and an underscore
            // appear.
            Match rxMatch = Regex.Match(name, @"RX(\d+)_");
            Match txMatch = Regex.Match(name, @"TX(\d+)_");
            if (rxMatch.Success && txMatch.Success)
            {
                msg += "decoder ";
            }
            cmd = msg + "video\r";
            DBG.v("msg: " + msg);
        }

        public override void GetAnalogAudioInputCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join audio {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetAnalogAudioLeaveCmd(string rxDevice, out string cmd)
        {
            // Unlike the USB and video leave commands, this one keeps a space before the carriage
            // return.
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
            cmd = String.Format("join video {0} {1}", txDevice, rxDevice);
            // A null or empty Resolution leaves out the resolution word. With "size 1080p60" the
            // result is "join video TX1_a RX1_b size 1080p60\r".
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
            // Only escaped bytes go between the double quotes, so a quote inside data is sent as
            // \x22 and cannot end the string early.
            cmd = String.Format("send serial {0} \"{1}\"\r", device, value);
        }

        public override bool ProcessDeviceList(string data, Action<string> configurationFeedback, out Dictionary<ushort, TxDevice> txDevices, out Dictionary<ushort, RxDevice> rxDevices)
        {
            bool hasBadDevice = false;
            txDevices = new Dictionary<ushort, TxDevice>();
            rxDevices = new Dictionary<ushort, RxDevice>();

            // The data must be a JSON object mapping strings to strings, with the alias as key and
            // the MAC as value. Malformed JSON throws here. A JSON null gives null, and the
            // foreach below then throws.
            Dictionary<string, string> aliasMacs = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(data);

            foreach (var kvp in aliasMacs)
            {
                DBG.d(String.Format("{0} : {1}", kvp.Key, kvp.Value));
                string aliasTxt = kvp.Key;
                string mac = kvp.Value;
                DBG.v(String.Format("Alias: {0}, Mac : {1}", aliasTxt, mac));

                // The pattern is not anchored and both patterns are tried, so one alias can land
                // in both dictionaries. For example, "RX3_TX4_abc" adds RX 3 named "TX4" and TX 4
                // named "abc". "RX12_Lobby" gives key 12 and name "Lobby".
                Match rxMatch = Regex.Match(aliasTxt, @"RX(\d+)_([a-zA-Z0-9]+)");
                if (rxMatch.Success)
                {
                    string index = rxMatch.Groups[1].Value;
                    string rxName = rxMatch.Groups[2].Value;
                    DBG.v(String.Format("RX Device: {0}, Name : {1}, MAC: {2}", aliasTxt, rxName, mac));

                    // ushort.Parse throws on a number above 65535. A later alias with the same
                    // number replaces the earlier one.
                    rxDevices[ushort.Parse(index)] = new RxDevice(aliasTxt, rxName, mac);
                }
                
                Match txMatch = Regex.Match(aliasTxt, @"TX(\d+)_([a-zA-Z0-9]+)");
                if (txMatch.Success)
                {
                    string index = txMatch.Groups[1].Value;
                    string txName = txMatch.Groups[2].Value;
                    DBG.v(String.Format("TX Device: {0}, Name : {1}, MAC: {2}", aliasTxt, txName, mac));

                    txDevices[ushort.Parse(index)] = new TxDevice(aliasTxt, txName, mac);
                }

                // Only an alias matching neither pattern is reported, once per alias.
                // configurationFeedback must not be null when that happens.
                if (!txMatch.Success && !rxMatch.Success)
                {
                    configurationFeedback(String.Format("Invalid Device Configuration : {0}", aliasTxt));
                    hasBadDevice = true;
                }

            }
            // true means at least one alias was rejected. The dictionaries still hold every alias
            // that matched.
            return hasBadDevice;
        }

        public override VideoSettings GetVideoSettings()
        {
            return new VideoSettings(Resolutions);
        }
    }
}
