/*
 * Describes a 64-input, 64-output device model whose methods build text commands for joining
 * receivers to transmitters and for leaving them again, one command each for video, analog audio,
 * digital audio, USB HID and USB. Each command is returned through an out parameter and ends in a
 * carriage return. The model also holds two tables of output formats and converts them into a
 * VideoSettings object for the settings pages. ProcessDeviceList turns the device list into TX and
 * RX dictionaries keyed by device number. It first tries a JSON object that maps each alias to a
 * MAC, and if that fails it scans the text for quoted "alias-mac" strings.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Collections.Generic;
using VideoSettings = Janus.Crestron.Liberty.IPEX6000.VideoSettings;
 
namespace Janus.Crestron.Liberty.IPEX_Series
{
    /// <summary>
    /// Every feature flag in this model returns true, so the base class offers fast, sync scale,
    /// audio out and digital switch handling for this device.
    /// </summary>
    class Model_IPEX6000 : Model_Base
    {
        /// <summary>
        /// Returns the field itself and not a copy, so a caller that changes an entry changes the
        /// table for this instance.
        /// </summary>
        public override VideoFormat[] FastVideoFormats
        {
            get { return FAST_VIDEO_FORMATS; }
        }

        public override VideoFormat[] SyncScaleVideoFormats
        {
            get { return SYNC_SCALE_VIDEO_FORMATS; }
        }

        public override string Name { get { return "IPEX6000"; } }
        public override int InputCount { get { return 64; } }
        public override int OutputCount { get { return 64; } }

        public override bool AudioOutFeature { get { return true; } }
        public override bool DigitalSwitchFeature { get { return true; } }
        public override bool FastConfigFeature { get { return true; } }
        public override bool SyncScaleFeature { get { return true; } }

        /// <summary>
        /// Fast formats carry a frame rate, which GetVideoSwitchCmd adds after the size. The 720p,
        /// 1080p and PC entries list only the rates written here.
        /// </summary>
        private VideoFormat[] FAST_VIDEO_FORMATS =
        {
            new VideoFormat() { LABEL =  "HD 720p 50Hz", X = 1280, Y = 720, FPS = 50},      //HD 720p50
            new VideoFormat() { LABEL =  "HD 720p 60Hz", X = 1280, Y = 720, FPS = 60},      //HD 720p60
            new VideoFormat() { LABEL =  "HD 1080p 50Hz", X = 1920, Y = 1080, FPS = 50},     //HD 1080p50
            new VideoFormat() { LABEL =  "HD 1080p 60Hz", X = 1920, Y = 1080, FPS = 60},    //HD 1080p60
            new VideoFormat() { LABEL =  "UHD 2160p 25Hz", X = 3840, Y = 2160, FPS = 25 },    //UHD 2160p25
            new VideoFormat() { LABEL =  "UHD 2160p 30Hz", X = 3840, Y = 2160, FPS = 30 },    //UHD 2160p30
            new VideoFormat() { LABEL =  "UHD 2160p 50Hz", X = 3840, Y = 2160, FPS = 50 },    //UHD 2160p50
            new VideoFormat() { LABEL =  "UHD 2160p 60Hz", X = 3840, Y = 2160, FPS = 60 },    //UHD 2160p60
            new VideoFormat() { LABEL =  "Cinema 4096x2160 24Hz", X = 4096, Y = 2160,  FPS = 24 },    //Cinema 4K24
            new VideoFormat() { LABEL =  "Cinema 4096x2160 30Hz", X = 4096, Y = 2160,  FPS = 30 },   //Cinema 4K30
            new VideoFormat() { LABEL =  "Cinema 4096x2160 60Hz", X = 4096, Y = 2160,  FPS = 60 },   //Cinema 4K60
            new VideoFormat() { LABEL =  "1024x768 60Hz", X = 1024, Y = 768, FPS = 60 }, //PC 1024x768 60Hz
            new VideoFormat() { LABEL =  "1280x768 60Hz",  X = 1280, Y = 768, FPS = 60 }, //PC 1280x768 60Hz
            new VideoFormat() { LABEL =  "1280x960 60Hz",   X = 1280, Y = 960, FPS = 60 }, //PC 1280x960 60Hz
            new VideoFormat() { LABEL =  "1280x1024 60Hz", X = 1280, Y = 1024, FPS=60 }, //PC 1280x1024 60Hz
            new VideoFormat() { LABEL =  "1360x768 60Hz", X = 1360, Y = 768, FPS = 60 },   //PC 1360x768 60Hz
            new VideoFormat() { LABEL =  "1400x1050 60Hz", X = 1400, Y = 1050, FPS = 60 },   //PC 1400x1050 60Hz
            new VideoFormat() { LABEL =  "1600x1200 60Hz", X = 1600, Y = 1200, FPS = 60 },   //PC 1600x1200 60Hz
            new VideoFormat() { LABEL =  "1680x1050 60Hz", X = 1680, Y = 1050, FPS = 60 },   //PC 1680x1050 60Hz
            new VideoFormat() { LABEL =  "1920x1200 60Hz", X = 1920, Y = 1200, FPS = 60 },   //PC 1920x1200 60Hz
            new VideoFormat() { LABEL =  "2560x1440 60Hz", X = 2560, Y = 1440, FPS = 60 },   //PC 2560x1440 60Hz
        };

        /// <summary>
        /// These entries set no FPS, so the size clause that GetVideoSwitchCmd builds from them
        /// ends after the height.
        /// </summary>
        private VideoFormat[] SYNC_SCALE_VIDEO_FORMATS =
        {
            new VideoFormat() { LABEL =  "HD 720p", X = 1280, Y = 720},      //HD 720p
            new VideoFormat() { LABEL =  "HD 1080p", X = 1920, Y = 1080 },     //HD 1080p            
            new VideoFormat() { LABEL =  "UHD 2160p", X = 3840, Y = 2160 },    //UHD 2160p
            new VideoFormat() { LABEL =  "Cinema 4096x2160", X = 4096, Y = 2160 },    //Cinema 4K
            new VideoFormat() { LABEL =  "1024x768", X = 1024, Y = 768},    //PC 1024x768
            new VideoFormat() { LABEL =  "1280x768",  X = 1280, Y = 768 },    //PC 1280x768
            new VideoFormat() { LABEL =  "1280x960",  X = 1280, Y = 960 },    //PC 1280x960
            new VideoFormat() { LABEL =  "1280x1024", X = 1280, Y = 1024 },    //PC 1280x1024
            new VideoFormat() { LABEL =  "1360x768", X = 1360, Y = 768 },    //PC 1360x768
            new VideoFormat() { LABEL =  "1400x1050", X = 1400, Y = 1050 },    //PC 1400x1050
            new VideoFormat() { LABEL =  "1600x1200", X = 1600, Y = 1200 },    //PC 1600x1200
            new VideoFormat() { LABEL =  "1680x1050", X = 1680, Y = 1050 },    //PC 1680x1050
            new VideoFormat() { LABEL =  "1920x1200", X = 1920, Y = 1200 },    //PC 1920x1200
        };

        public override VideoSettings GetVideoSettings()
        {
            // The shared VideoSettings takes fast formats first, in the older link's format type.
            VideoSettings settings = new VideoSettings(ToSettingsFormats(FAST_VIDEO_FORMATS), ToSettingsFormats(SYNC_SCALE_VIDEO_FORMATS));

            // The second value of each pair is the token the device uses. "fast" and "sync_scale"
            // are the exact strings GetVideoSwitchCmd tests for when it decides whether to add
            // aspect and size.
            settings.AddVideoMode("Fast", "fast");
            settings.AddVideoMode("Sync Scale", "sync_scale");
            settings.AddVideoMode("Sync", "sync");

            // "Keep" has an empty token, and GetVideoSwitchCmd adds only "stretch" or "crop", so
            // keeping the aspect adds nothing to the command.
            settings.AddAspect("Keep", "");
            settings.AddAspect("Stretch", "stretch");
            settings.AddAspect("Crop", "crop");

            // Registers the HDMI modes in the same label and token form used for the video modes
            // and aspects above.
            settings.AddHdmiMode("Sync", "hdmi_sync");
            settings.AddHdmiMode("Downmix", "hdmi_2");
            settings.AddHdmiMode("Multi Channel", "hdmi");

            return settings;
        }

        private static IPEX6000.VideoFormat[] ToSettingsFormats(VideoFormat[] formats)
        {
            // Copies the four fields one by one into the settings' own format type, keeping the
            // array length and order.
            return Array.ConvertAll(formats, f => new IPEX6000.VideoFormat() { X = f.X, Y = f.Y, FPS = f.FPS, LABEL = f.LABEL });
        }
        /// <summary>
        /// Builds "get status NAME " and then "video 0". "decoder " goes between them only when the
        /// name contains both an RX&lt;digits&gt;_ and a TX&lt;digits&gt;_ part. For example,
        /// "RX1_TX2_x" gives "get status RX1_TX2_x decoder video 0\r".
        /// </summary>
        public override void GetStatusCmd (string name, out string cmd)
        {
            DBG.d("GetStatusCmd 6000");
            string msg = "get status " + name + " ";
            Match rxDevice = Regex.Match(name, @"RX(\d+)_");
            Match txDevice = Regex.Match(name, @"TX(\d+)_");

            if (rxDevice.Success && txDevice.Success)
            {
                msg += "decoder ";
            }

            cmd = msg + "video 0\r";
            // The log shows msg without the "video 0" ending and the carriage return.
            DBG.v("msg: " + msg);
        }
        
        /// <summary>
        /// The join commands take the transmitter first and the receiver second. The leave commands
        /// name only the receiver.
        /// </summary>
        public override void GetAnalogAudioInputCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join audio_a {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetAnalogAudioLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave audio_a {0}\r", rxDevice);
        }

        public override void GetDigitalAudioInputCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join audio_d {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetDigitalAudioLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave audio_d {0}\r", rxDevice);
        }

        public override void GetUSBSwitchCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join usb_hid {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetUSBLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave usb_hid {0}\r", rxDevice);
        }

        public override void GetUSBEXTSwitchCmd(string txDevice, string rxDevice, out string cmd)
        {
            cmd = String.Format("join usb {0} {1}\r", txDevice, rxDevice);
        }

        public override void GetUSBEXTLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave usb {0}\r", rxDevice);
        }

        /// <summary>
        /// Example: mode "fast", aspect "crop", format 1920x1080 at 60 fps, devices TX1_a and RX2_b
        /// give "join fast TX1_a RX2_b crop size 1920 1080 60\r". The "sync" mode gets neither an
        /// aspect nor a size.
        /// </summary>
        public override void GetVideoSwitchCmd(string txDevice, string rxDevice, OutputSetting settings, out string cmd)
        {
            cmd = "";
            // When no video mode is set, cmd stays an empty string without a carriage return.
            if (settings.VideoMode != null)
            {
                cmd = String.Format("join {0} {1} {2}", settings.VideoMode, txDevice, rxDevice);
                if (settings.VideoMode == "fast")
                {
                    // The aspect is added only in fast mode. In sync_scale mode it is ignored even
                    // when set.
                    if (settings.Aspect == "stretch" || settings.Aspect == "crop")
                    {
                        cmd += " " + settings.Aspect;
                    }
                }

                if (settings.VideoMode == "fast" || settings.VideoMode == "sync_scale")
                {
                    if (settings.Format != null)
                    {
                        cmd += " size " + settings.Format.X + " " + settings.Format.Y;
                        if (settings.Format.FPS != null)
                        {
                            cmd += " " + settings.Format.FPS;
                        }
                    }


                }

                cmd += "\r";
            }
        }

        public override void GetVideoLeaveCmd(string rxDevice, out string cmd)
        {
            cmd = String.Format("leave video {0}\r", rxDevice);
        }
        
        /// <summary>
        /// Expects a JSON object that maps each alias to a MAC string. It fills the out
        /// dictionaries and returns true when any alias is neither RX nor TX. Both dictionaries are
        /// assigned before parsing starts, so on an exception the caller still holds whatever
        /// entries were stored up to that point.
        /// </summary>
        private bool ProcessDeviceListJson(string data, Action<string> configurationFeedback, out Dictionary<UInt16, TxDevice> txDevices, out Dictionary<UInt16, RxDevice> rxDevices) 
        {

            bool hasBadDevice = false;
            txDevices = new Dictionary<UInt16, TxDevice>();
            rxDevices = new Dictionary<UInt16, RxDevice>();

            Dictionary<string, string> deviceMacEntries = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);

            foreach (KeyValuePair<string, string> deviceMacEntry in deviceMacEntries)
            {
                
                DBG.d(String.Format("{0} : {1}", deviceMacEntry.Key, deviceMacEntry.Value));

                string alias = deviceMacEntry.Key;
                string mac = deviceMacEntry.Value;

                DBG.v(String.Format("Alias: {0}, Mac : {1}", alias, mac));

                // The match is not anchored, and the name part after the underscore must be
                // letters or digits. For example, "RX007_lobby" becomes key 7 with the name
                // "lobby". An alias such as "RX1_" with nothing after the underscore does not
                // match.
                Match rxDevice = Regex.Match(alias, @"RX(\d+)_([a-zA-Z0-9]+)");
                if (rxDevice.Success)
                {
                    string rxNo = rxDevice.Groups[1].Value;
                    string rxName = rxDevice.Groups[2].Value;

                    DBG.v(String.Format("RX Device: {0}, Name : {1}, MAC: {2}", alias, rxName, mac));
                    // When a later alias has the same number, it replaces the earlier entry
                    // without any feedback.
                    rxDevices[UInt16.Parse(rxNo)] = new RxDevice(alias, rxName, mac);
                }

                // This is checked separately from the RX match, so an alias containing both
                // patterns is stored in both dictionaries.
                Match txDevice = Regex.Match(alias, @"TX(\d+)_([a-zA-Z0-9]+)");
                if (txDevice.Success)
                {
                    string txNo = txDevice.Groups[1].Value;
                    string txName = txDevice.Groups[2].Value;
                    DBG.v(String.Format("TX Device: {0}, Name : {1}, MAC: {2}", alias, txName, mac));

                    txDevices[UInt16.Parse(txNo)] = new TxDevice(alias, txName, mac);

                }

                // Only an alias that matches neither pattern is reported. The feedback gives the
                // alias and not the MAC.
                if (!txDevice.Success && !rxDevice.Success)
                {
                    configurationFeedback(string.Format("Invalid Device Configuration : {0}", alias));
                    hasBadDevice = true;
                }


            }

            return hasBadDevice;
        }
        /// <summary>
        /// Returns true when some entry could not be used. It returns false when every usable entry
        /// was stored, and also for an empty fallback input.
        /// </summary>
        public override bool ProcessDeviceList(string data, Action<string> configurationFeedback, out Dictionary<UInt16, TxDevice> txDevices, out Dictionary<UInt16, RxDevice> rxDevices)
        {
            bool hasBadDevice = false;
            txDevices = new Dictionary<UInt16, TxDevice>();
            rxDevices = new Dictionary<UInt16, RxDevice>();

            Dictionary<string, string> deviceMacEntries = null;
            try
            {
                // Try the new JSON firmware style first
                deviceMacEntries = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
                // The input is parsed a second time inside ProcessDeviceListJson. The parse just
                // above only decides which format is in use. An exception thrown inside the
                // helper, such as a number too large for UInt16, is reported as a failure.
                hasBadDevice = ProcessDeviceListJson(data, configurationFeedback, out txDevices, out rxDevices);

            } catch
            {                
                // JSON parsing succeeded here, so the exception came from the helper, for example
                // from a device number above 65535. The method returns true at once, and the out
                // dictionaries keep the helper's partial contents.
                if (deviceMacEntries != null)
                {
                    return true;
                }


                // Fallback format: each double-quoted substring is one entry. For example,
                // "TX3_cam-0011AA" gives the alias "TX3_cam" and the MAC "0011AA".
                for (Match device = Regex.Match(data, "\"([^\"]+)\""); device.Success; device = device.NextMatch())
                {

                    string deviceSignal = device.Groups[1].Value;
                    DBG.v("device: " + deviceSignal);

                    // The string must hold exactly one hyphen. Strings with none or with several
                    // are skipped without feedback and without setting the bad-device flag.
                    Match deviceSignalMac = Regex.Match(deviceSignal, @"^([^-]+)-([^-]+)$");

                    if (deviceSignalMac.Success)
                    {
                        string alias = deviceSignalMac.Groups[1].Value;
                        string mac = deviceSignalMac.Groups[2].Value;

                        DBG.v(String.Format("Alias: {0}, Mac : {1}", alias, mac));

                        Match rxDevice = Regex.Match(alias, @"RX(\d+)_([a-zA-Z0-9]+)");
                        if (rxDevice.Success)
                        {
                            string rxNo = rxDevice.Groups[1].Value;
                            string rxName = rxDevice.Groups[2].Value;

                            DBG.v(String.Format("RX Device: {0}, Name : {1}, MAC: {2}", alias, rxName, mac));
                            // No handler surrounds this code inside the catch block, so a number
                            // too large for UInt16 raises its exception out of ProcessDeviceList.
                            rxDevices[UInt16.Parse(rxNo)] = new RxDevice(alias, rxName, mac);
                        }

                        Match txDevice = Regex.Match(alias, @"TX(\d+)_([a-zA-Z0-9]+)");
                        if (txDevice.Success)
                        {
                            string txNo = txDevice.Groups[1].Value;
                            string txName = txDevice.Groups[2].Value;
                            DBG.v(String.Format("TX Device: {0}, Name : {1}, MAC: {2}", alias, txName, mac));

                            txDevices[UInt16.Parse(txNo)] = new TxDevice(alias, txName, mac);

                        }

                        if (!txDevice.Success && !rxDevice.Success)
                        {
                            // Unlike the JSON path, the feedback quotes the whole "alias-mac"
                            // string.
                            configurationFeedback(string.Format("Invalid Device Configuration : {0}", deviceSignal));
                            hasBadDevice = true;
                        }
                    }

                }
            }
            return hasBadDevice;
        }
    }
}
