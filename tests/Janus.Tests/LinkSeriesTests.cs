/*
 * Runs the IPEX_Series facade end to end against a ControllerBox listening on loopback. The shared
 * FacadeSeries fixture builds one box and one ArrangerComms, turns every feedback delegate and
 * event into a text line in a Recorder, selects the model and connects. Tests then call facade
 * methods and check either the command lines the box received (Box.Got) or the reports recorded
 * (Seen). State such as resolution settings and volume is shared across the collection's tests.
 * Some tests start their own box and Arranger to cover cases the fixture can't.
 */
using System.Collections.Generic;
using Janus.Crestron.Liberty.IPEX_Series;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The IPEX_Series facade with the IPEX5100 model, as a SIMPL+ program uses it.</summary>
    public class FacadeSeries
    {
        /// <summary>
        /// The number in each alias is the index the facade uses, so RX4_Office is output 4 and is
        /// reported as "output 4 Office". The two aliases in the array are the ones the USB tests
        /// treat apart: type 5 gives usb_ext for them, and type 4 gives no usb join.
        /// </summary>
        public readonly ControllerBox Box = new ControllerBox("TX1_Camera=00:1E:C0:00:00:01,TX4_Desk=00:1E:C0:00:00:04,RX1_Wall=00:1E:C0:00:01:01,RX4_Office=00:1E:C0:00:01:04",
                                                              new[] { "TX4_Desk", "RX4_Office" }, false);
        public readonly ArrangerComms Comms = new ArrangerComms();
        public readonly Recorder Seen = new Recorder();

        /// <summary>
        /// The delegates are wired before SetModel and CreateTCPConnection. Reports that arrive
        /// right after connecting would otherwise have no handler and be lost.
        /// </summary>
        public FacadeSeries()
        {
            Comms.ConnectionStateDelegate = (state, text) => Seen.Add("state " + state + " " + text);
            Comms.AliasExtractInDelegate = (id, name) => Seen.Add("input " + id + " " + name);
            Comms.AliasExtractOutDelegate = (id, name) => Seen.Add("output " + id + " " + name);
            Comms.ConfigurationStateDelegate = text => Seen.Add("config " + text);
            Comms.OutputOnlineFeedbackDelegate = (id, on) => Seen.Add("output online " + id + " " + on);
            Comms.SwitchFeedbackDelegate = (output, input, type) => Seen.Add("switch " + output + " " + input + " " + type);
            Comms.MuteFeedbackDelegate = (output, muted) => Seen.Add("mute " + output + " " + muted);
            Comms.OutputVolumeChanged += (o, e) => Seen.Add("volume " + e.Output + " " + e.Percent + " " + e.Analog + " " + e.Native);
            Comms.ReceiveSerialData += (o, e) => Seen.Add("serial " + e.Direction + " " + e.Id + " " + e.Data);
            // Model 1 here is the IPEX5100, the same model the standalone tests choose with
            // Arranger.ModelID.IPEX5100.
            Comms.SetModel(1);
            // Start(0) returns the port the box listens on, and that port is handed to the facade.
            Comms.CreateTCPConnection("127.0.0.1", (ushort)Box.Start(0));
            // The constructor blocks until the device list has been read. The result of WaitFor is
            // discarded, so a timeout shows up only as failed assertions in the tests.
            Seen.WaitFor("config Configuration Correct! TX Count : 2, RX Count : 2");
        }
    }

    /// <summary>
    /// xUnit creates one FacadeSeries for every class in the "Series" collection and passes it to
    /// their constructors.
    /// </summary>
    [CollectionDefinition("Series")]
    public class CollectionSeries : ICollectionFixture<FacadeSeries>
    {
    }

    [Collection("Series")]
    public class LinkSeriesTests
    {
        readonly FacadeSeries _link;

        public LinkSeriesTests(FacadeSeries link)
        {
            _link = link;
        }

        [Fact]
        public void Connects_reports_devices_and_polls_the_matrix()
        {
            Assert.True(_link.Seen.Has("state 1 CONNECTED"));
            Assert.True(_link.Seen.Has("input 4 Desk"));
            Assert.True(_link.Seen.Has("output 1 Wall"));
            // Online state comes from polling, not from connecting, so this waits instead of
            // checking once.
            Assert.True(_link.Seen.WaitFor("output online 4 1"));
            Assert.True(_link.Box.Got("get status RX1_Wall video"));
            Assert.True(_link.Box.Got("get devices all_rex"));
            // Routes are read from the box's matrix, one poll at a time.
            Assert.True(_link.Seen.WaitFor("switch 1 0 1"));
            // A report of input 0 means no route for that output and type. The 12000 ms wait
            // covers polling every output one request at a time.
            Assert.True(_link.Seen.WaitFor("switch 4 0 3", 12000));

            // A box with no outputs answers an empty matrix, which is taken as an answer.
            var box = new ControllerBox("TX1_Camera=00:1E:C0:00:00:01", new string[0], false);
            var arranger = new Arranger();
            arranger.SetModel(Arranger.ModelID.IPEX5100);
            arranger.CreateTCPConnection("127.0.0.1", (ushort)box.Start(0));
            Assert.True(box.Got("get matrix video", 12000));
            // The box adds lines from its own thread, so Received is locked while it is read.
            // Assert.Single proves the empty audio matrix answer ended that request rather than
            // leading to another attempt.
            lock (box.Received)
                Assert.Single(box.Received, line => line == "get matrix audio");
            arranger.Dispose();
        }

        [Fact]
        public void SingleSwitch_sends_the_IPEX5100_joins()
        {
            // The arguments are resolution, then output: resolution 3 on output 1 adds "size
            // 2160p60" to the video join below.
            _link.Comms.SetResolutionConfig(3, 1);
            _link.Comms.SingleSwitch(1, 1, 3);
            Assert.True(_link.Box.Got("join video TX1_Camera RX1_Wall size 2160p60"));
            Assert.True(_link.Seen.Has("switch 1 1 3"));
            _link.Comms.SingleSwitch(1, 1, 1);
            Assert.True(_link.Box.Got("join audio TX1_Camera RX1_Wall"));
            _link.Comms.SingleSwitch(1, 1, 4);
            Assert.True(_link.Box.Got("join usb TX1_Camera RX1_Wall"));
            _link.Comms.SingleSwitch(4, 4, 5);
            Assert.True(_link.Box.Got("join usb_ext TX4_Desk RX4_Office"));
            // USB joins only the same kind of device; an input that is not there leaves.
            _link.Comms.SingleSwitch(4, 4, 4);
            // Input 9 does not exist, so output 1 leaves video instead of joining.
            _link.Comms.SingleSwitch(1, 9, 3);
            Assert.True(_link.Box.Got("Leave video RX1_Wall"));
            // A 100 ms wait is used only to show that a line never arrives.
            Assert.False(_link.Box.Got("join usb TX4_Desk RX4_Office", 100));
        }

        [Fact]
        public void Volume_and_mute_are_sent_and_the_polled_levels_come_back()
        {
            _link.Comms.SetOutputVolume(1, 40);
            Assert.True(_link.Box.Got("set volume RX1_Wall 40"));
            // The report reads percent, analog, native: 40 % gives 40 × 65535 / 100 = 26214
            // analog.
            Assert.True(_link.Seen.Has("volume 1 40 26214 40"));
            // 32768 analog gives 32768 × 100 / 65535 = 50 %.
            _link.Comms.SetOutputAnalogVolume(4, 32768);
            Assert.True(_link.Box.Got("set volume RX4_Office 50"));
            // Steps start from the level last set: 40 + 5 = 45.
            _link.Comms.IncreaseOutputVolume(1, 5);
            Assert.True(_link.Box.Got("set volume RX1_Wall 45"));
            // Output 4 was at 50, and 50 − 60 is held at 0.
            _link.Comms.DecreaseOutputVolume(4, 60);
            Assert.True(_link.Box.Got("set volume RX4_Office 0"));
            _link.Comms.MuteOn(1);
            Assert.True(_link.Box.Got("set video_mute RX1_Wall true"));
            Assert.True(_link.Seen.Has("mute 1 1"));
            _link.Comms.MuteOff(1);
            Assert.True(_link.Seen.Has("mute 1 0"));

            // Levels changed on the box by someone else come back on its polls.
            _link.Comms.CustomCommand("set volume RX1_Wall 70\r");
            _link.Comms.CustomCommand("set video_mute RX4_Office true\r");
            Assert.True(_link.Seen.WaitFor("volume 1 70 45874 70", 75000));
            Assert.True(_link.Seen.WaitFor("mute 4 1", 75000));
        }

        [Fact]
        public void Reboots_audio_sources_serial_and_commands_reach_the_box()
        {
            _link.Comms.rebootAllDevices();
            _link.Comms.rebootAllOutputs();
            _link.Comms.rebootAllInputs();
            _link.Comms.rebootTX(4);
            _link.Comms.rebootRX(1);
            _link.Comms.EncoderAudioSourceHDMI(1);
            _link.Comms.EncoderAudioSourceAuto(4);
            _link.Comms.EncoderAudioSourceAnalog(1);
            _link.Comms.DecoderAudioSourceHDMISync(1);
            _link.Comms.DecoderAudioSourceHDMIDownmixAudio(4);
            _link.Comms.DecoderAudioSourceHDMIMultichannelAudio(1);
            _link.Comms.DecoderAudioSourceAnalog(4);
            // "OUT" addresses a receiver and "IN" a transmitter, and serial text is sent as hex
            // escapes: "AB" becomes \x41\x42. The IR code loses its space.
            _link.Comms.SendSerialData("OUT", 1, "AB");
            _link.Comms.SendIRData("IN", 4, "0000 0011");
            _link.Comms.SendCEC(4, "36");
            _link.Comms.LoadPreset("night");
            _link.Comms.CustomCommand("get video_mute RX4_Office\r");
            foreach (string line in new[] { "reboot all", "reboot all_rx", "reboot all_tx", "reboot TX4_Desk", "reboot RX1_Wall",
                                            "set audio_source TX1_Camera hdmi", "set audio_source TX4_Desk auto", "set audio_source TX1_Camera analog",
                                            "set audio_source RX1_Wall hdmi_sync", "set audio_source RX4_Office hdmi_2", "set audio_source RX1_Wall hdmi",
                                            "set audio_source RX4_Office analog", "send serial RX1_Wall \"\\x41\\x42\"", "send ir TX4_Desk 00000011",
                                            "send cec RX4_Office 36", "preset load night", "get video_mute RX4_Office" })
                Assert.True(_link.Box.Got(line), line);

            // Of two lines read at once, only the notice goes to a notice handler.
            string log = Support.Console(() =>
            {
                // Debug level "d" makes the link log to the console. Support.Console sets it back
                // to "i" afterwards.
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "d" });
                // Both lines arrive in one write separated by a carriage return. The notice from
                // TX4_Desk is reported as serial IN 4.
                _link.Box.Send("ready\rnotify serial 'TX4_Desk' done");
                Assert.True(_link.Seen.WaitFor("serial IN 4 done"));
            });
            Assert.DoesNotContain("() ready", log);
        }

        [Fact]
        public void Console_commands_are_parsed_into_operations()
        {
            // Commands are separated by semicolons. SingleSwitch takes output, input, type, and
            // SendCEC's number picks an output.
            _link.Comms.ConsoleCommand("SetResolutionConfig 9 4; SingleSwitch 4 1 1; SendCEC 1 99; LoadPreset p2; SendSerialData IN 1 Z; GetTX");
            Assert.True(_link.Box.Got("join audio TX1_Camera RX4_Office"));
            Assert.True(_link.Box.Got("send cec RX1_Wall 99"));
            Assert.True(_link.Box.Got("preset load p2"));
            Assert.True(_link.Box.Got("send serial TX1_Camera \"\\x5a\""));
            // A new Arranger sees resolution 9 set on output 4, so matrix settings are not held
            // per instance.
            Assert.Equal("size 720p50", new Arranger()._matrixSettings[4].Resolution);
        }

        [Fact]
        public void Web_API_offers_and_applies_resolutions_and_serves_the_page()
        {
            // The web API lives under the facade's CwsPath on the processor's web port.
            string api = "/cws" + _link.Comms.CwsPath + "/api/";
            JObject video = JObject.Parse(Support.Get(api + "video_settings").body);
            Assert.Equal("size 2160p60", video["Resolutions"]["3"]);
            // VideoMode is null for this model.
            Assert.Equal(JTokenType.Null, video["VideoMode"].Type);
            Assert.Equal(200, Support.Get(api + "set_video_settings?id=4&resolution=8").status);
            // A resolution that is not a number is refused with 400.
            Assert.Equal(400, Support.Get(api + "set_video_settings?id=4&resolution=x").status);
            Assert.Equal("size 720p60", JObject.Parse(Support.Get(api + "rx_settings").body)["4"]["Resolution"]);

            string webview = "/cws" + _link.Comms.CwsPath + "/webview";
            _link.Comms.SetDriverPath("/user/Data/UsedThirdPartyDrivers/SeriesDriver");
            // The page is only served once it exists under the driver path set just before.
            Assert.Equal(404, Support.Get(webview + "/index.html").status);
            Support.InstallPage("/user/Data/UsedThirdPartyDrivers/SeriesDriver");
            Assert.Contains("Output video settings", Support.Get(webview + "/index.html").body);
            // An encoded "../" path is not resolved to the page.
            Assert.Equal(404, Support.Get(webview + "/..%2Fwebview%2Findex.html").status);
        }

        [Fact]
        public void IPEX6000_model_words_its_commands_and_reads_both_device_lists()
        {
            // The last argument is true for this model's box, and adding RX5_Hall brings the
            // receiver count to 5.
            var box = new ControllerBox(ControllerBox.DEFAULT_DEVICES + ",RX5_Hall=00:1E:C0:00:01:05", new[] { "TX4_Desk", "RX4_Office" }, true);
            var seen = new Recorder();
            var arranger = new Arranger();
            arranger.ConfigurationStatus += (s, e) => seen.Add(e.Strings[0]);
            arranger.SetModel(Arranger.ModelID.IPEX6000);
            arranger.CreateTCPConnection("127.0.0.1", (ushort)box.Start(0));
            Assert.True(seen.WaitFor("Configuration Correct! TX Count : 4, RX Count : 5"));
            Assert.True(box.Got("get status TX1_Camera video 0"));
            arranger.SingleSwitch(5, 1, 3);
            // With no fast settings made, RX5_Hall joins at 1280 720 50.
            Assert.True(box.Got("join fast TX1_Camera RX5_Hall size 1280 720 50"));

            // After SetFastConfig(3, 2, 2), output 2's fast join adds crop and changes the rate to
            // 60.
            arranger.SetFastConfig(3, 2, 2);
            arranger.SingleSwitch(2, 1, 3);
            Assert.True(box.Got("join fast TX1_Camera RX2_Bar crop size 1280 720 60"));
            arranger.SingleSwitch(2, 1, 2);
            Assert.True(box.Got("join audio_d TX1_Camera RX2_Bar"));
            // An audio route on this model also sets the receiver's audio output.
            Assert.True(box.Got("set audio_out RX2_Bar hdmi_2"));
            arranger.SingleSwitch(2, 1, 4);
            Assert.True(box.Got("join usb_hid TX1_Camera RX2_Bar"));
            arranger.SingleSwitch(4, 4, 5);
            // On this model, type 5 for the same pair joins usb, not usb_ext.
            Assert.True(box.Got("join usb TX4_Desk RX4_Office"));
            arranger.SingleSwitch(2, 9, 4);
            Assert.True(box.Got("leave usb_hid RX2_Bar"));

            var feedback = new List<string>();
            Dictionary<ushort, TxDevice> tx;
            Dictionary<ushort, RxDevice> rx;
            // The object form fills tx by alias index, so TX2_A lands in tx[2], and the call
            // returns false. The array form of "alias-mac" entries returns true and reports each
            // entry without a TX/RX alias as invalid.
            Assert.False(new Model_IPEX6000().ProcessDeviceList("{\"TX2_A\":\"m1\",\"RX3_B\":\"m2\"}", feedback.Add, out tx, out rx));
            Assert.Equal("TX2_A", tx[2].DeviceAlias);
            Assert.True(new Model_IPEX6000().ProcessDeviceList("[\"RX5_C-m3\",\"Bad-m4\"]", feedback.Add, out tx, out rx));
            Assert.Equal("RX5_C", rx[5].DeviceAlias);
            Assert.Equal(new[] { "Invalid Device Configuration : Bad-m4" }, feedback);
        }
    }
}
