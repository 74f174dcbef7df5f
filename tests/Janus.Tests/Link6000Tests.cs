/*
 * Tests the IPEX6000 facade the way a SIMPL+ program drives it. The fixture points every feedback
 * delegate and the serial event at one Recorder. It then connects to a simulated box in its
 * older-firmware mode, holding four transmitters and five receivers, and waits for the
 * configuration check before any test runs. Tests call facade methods and assert both the command
 * lines the box receives and the feedback recorded. One Facade6000 is shared by the whole
 * collection, so video settings stored for an output in one test stay in place for later tests and
 * are read by a newly built Arranger.
 */
using System;
using System.IO;
using Janus.Crestron.Liberty.IPEX6000;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The IPEX6000 facade as a SIMPL+ program uses it, linked to a box with the older firmware.</summary>
    public class Facade6000
    {
        /// <summary>
        /// RX5_Hall is added to the default devices so that receivers outnumber transmitters, which
        /// the configuration message counts as TX 4, RX 5.
        /// </summary>
        public readonly ControllerBox Box = new ControllerBox(ControllerBox.DEFAULT_DEVICES + ",RX5_Hall=00:1E:C0:00:01:05", new[] { "TX4_Desk", "RX4_Office" }, true);
        public readonly ArrangerComms Comms = new ArrangerComms();
        public readonly Recorder Seen = new Recorder();

        public Facade6000()
        {
            Comms.ConnectionStateDelegate = (state, text) => Seen.Add("state " + state + " " + text);
            Comms.AliasExtractInDelegate = (id, name) => Seen.Add("input " + id + " " + name);
            Comms.AliasExtractOutDelegate = (id, name) => Seen.Add("output " + id + " " + name);
            Comms.ConfigurationStateDelegate = text => Seen.Add("config " + text);
            Comms.InputOnlineFeedbackDelegate = (id, on) => Seen.Add("input online " + id + " " + on);
            Comms.OutputOnlineFeedbackDelegate = (id, on) => Seen.Add("output online " + id + " " + on);
            Comms.InputDetectFeedbackDelegate = (id, on) => Seen.Add("input detect " + id + " " + on);
            Comms.OutputDetectFeedbackDelegate = (id, on) => Seen.Add("output detect " + id + " " + on);
            Comms.SwitchFeedbackDelegate = (output, input, type) => Seen.Add("switch " + output + " " + input + " " + type);
            Comms.ReceiveSerialData += (o, e) => Seen.Add("serial " + e.Direction + " " + e.Id + " " + e.Data);
            // Box.Start returns the port it listens on, cast here to the ushort the facade takes.
            Comms.CreateTCPConnection("127.0.0.1", (ushort)Box.Start(0));
            Seen.WaitFor("config Configuration Correct! TX Count : 4, RX Count : 5");
        }
    }

    [CollectionDefinition("6000")]
    public class Collection6000 : ICollectionFixture<Facade6000>
    {
    }

    [Collection("6000")]
    public class Link6000Tests
    {
        readonly Facade6000 _link;

        public Link6000Tests(Facade6000 link)
        {
            _link = link;
        }

        [Fact]
        public void Connects_and_reports_the_devices_and_their_status()
        {
            Assert.True(_link.Seen.Has("state 1 CONNECTED"));
            Assert.True(_link.Seen.Has("input 1 Camera"));
            Assert.True(_link.Seen.Has("output 4 Office"));
            // Online states come from polls after the link is up, so these lines wait instead of
            // checking once.
            Assert.True(_link.Seen.WaitFor("input online 4 1"));
            Assert.True(_link.Seen.WaitFor("output online 4 1"));
            Assert.True(_link.Seen.Has("input detect 1 1"));
            Assert.True(_link.Seen.Has("output detect 4 1"));
            Assert.True(_link.Box.Got("get status RX2_Bar video 0"));
            // An output numbered above every input also gets the default video setting.
            _link.Comms.SingleSwitch(5, 1, 3);
            // Output 5 has no stored settings and no matching input, yet its join still carries
            // the default size.
            Assert.True(_link.Box.Got("join fast TX1_Camera RX5_Hall size 1280 720 50"));

            // A network notice for a transmitter drives the input online feedback, and a display
            // notice for a receiver drives the output detect feedback, each by the device's digit.
            _link.Box.Send("notify network 'TX3_Player' false");
            _link.Box.Send("notify display 'RX3_Lobby' false");
            Assert.True(_link.Seen.WaitFor("input online 3 0"));
            Assert.True(_link.Seen.WaitFor("output detect 3 0"));
        }

        [Fact]
        public void SingleSwitch_sends_each_switch_type_and_the_stream_notice_reports_it()
        {
            _link.Comms.SetFastConfig(1, 1, 2);
            // The third argument picks the kind of join: 3 sends a fast video join, 1 an analog
            // audio join, 2 a digital audio join and 4 a usb join. Each one shows up as switch
            // feedback only when the box's stream notice comes back.
            _link.Comms.SingleSwitch(2, 1, 3);
            Assert.True(_link.Box.Got("join fast TX1_Camera RX2_Bar size 1280 720 50"));
            Assert.True(_link.Seen.WaitFor("switch 2 1 3"));

            _link.Comms.SingleSwitch(2, 3, 1);
            Assert.True(_link.Box.Got("join audio_a TX3_Player RX2_Bar"));
            Assert.True(_link.Box.Got("set audio_out RX2_Bar analog"));
            Assert.True(_link.Box.Got("set audio_source RX2_Bar analog"));
            Assert.True(_link.Seen.WaitFor("switch 2 3 1"));

            // After SetHdmiConfig on output 2, a digital audio switch sets audio_out and
            // audio_source to hdmi_2, where the analog switch set analog.
            _link.Comms.SetHdmiConfig(2, 2);
            _link.Comms.SingleSwitch(2, 3, 2);
            Assert.True(_link.Box.Got("join audio_d TX3_Player RX2_Bar"));
            Assert.True(_link.Box.Got("set audio_out RX2_Bar hdmi_2"));
            Assert.True(_link.Box.Got("set audio_source RX2_Bar hdmi_2"));
            Assert.True(_link.Seen.WaitFor("switch 2 3 2"));

            _link.Comms.SingleSwitch(1, 2, 4);
            Assert.True(_link.Box.Got("join usb TX2_Laptop RX1_Wall"));
            Assert.True(_link.Seen.WaitFor("switch 1 2 4"));
        }

        [Fact]
        public void Video_settings_are_carried_by_the_video_join_and_kept_over_a_restart()
        {
            // Each config call replaces the video mode stored for output 3, and the next video
            // join to that output carries it; sync mode sends no size.
            _link.Comms.SetFastConfig(2, 5, 3);
            _link.Comms.SingleSwitch(3, 1, 3);
            Assert.True(_link.Box.Got("join fast TX1_Camera RX3_Lobby stretch size 3840 2160 25"));
            _link.Comms.SetSyncScaleConfig(2, 3);
            _link.Comms.SingleSwitch(3, 1, 3);
            Assert.True(_link.Box.Got("join sync_scale TX1_Camera RX3_Lobby size 1920 1080"));
            _link.Comms.SetSyncConfig(3);
            _link.Comms.SingleSwitch(3, 1, 3);
            Assert.True(_link.Box.Got("join sync TX1_Camera RX3_Lobby"));

            // An Arranger made afresh, as after a restart, reads the saved settings.
            OutputSetting saved = new Arranger()._matrixSettings[3];
            Assert.Equal("sync", saved.VideoMode);
            Assert.Equal("stretch", saved.Aspect);
            Assert.Equal("HD 1080p", saved.Format.LABEL);
        }

        [Fact]
        public void Serial_IR_CEC_presets_and_custom_commands_reach_the_box_and_serial_comes_back()
        {
            // OUT addresses a receiver and IN a transmitter, and the unknown SIDEWAYS direction
            // sends nothing, checked below with a 200 ms wait. Serial text is quoted as given,
            // escapes included. IR codes lose their spaces, and custom commands lose their
            // trailing \r.
            _link.Comms.SendSerialData("OUT", 2, "Hello\\x0D");
            _link.Comms.SendSerialData("SIDEWAYS", 2, "lost");
            _link.Comms.SendSerialData("IN", 1, "PWR ON");
            _link.Comms.SendIRData("OUT", 2, "0000 006D 0022");
            _link.Comms.SendIRData("IN", 3, "0000 0001");
            _link.Comms.SendCEC(2, "4004");
            _link.Comms.LoadPreset("wall1");
            _link.Comms.CustomCommand("get volume RX1_Wall\r");
            Assert.True(_link.Box.Got("send serial RX2_Bar \"Hello\\x0D\""));
            Assert.True(_link.Box.Got("send serial TX1_Camera \"PWR ON\""));
            Assert.True(_link.Box.Got("send ir RX2_Bar 0000006D0022"));
            Assert.True(_link.Box.Got("send ir TX3_Player 00000001"));
            Assert.True(_link.Box.Got("send cec RX2_Bar 4004"));
            Assert.True(_link.Box.Got("preset load wall1"));
            Assert.True(_link.Box.Got("get volume RX1_Wall"));
            Assert.False(_link.Box.Got("send serial RX2_Bar \"lost\"", 200));

            // Incoming serial is reported with OUT for receivers and IN for transmitters, then the
            // device's digit.
            _link.Box.Send("notify serial 'RX2_Bar' OK>");
            _link.Box.Send("notify serial 'TX1_Camera' ready");
            Assert.True(_link.Seen.WaitFor("serial OUT 2 OK>"));
            Assert.True(_link.Seen.WaitFor("serial IN 1 ready"));
        }

        [Fact]
        public void Debug_console_command_sets_what_is_printed()
        {
            // Level e hides w lines and level w shows them. "debug" with no level prints the
            // current level, which is why it ends the captured output.
            string output = Support.Console(() =>
            {
            _link.Comms.ConsoleCommand("debug e");
            Janus.Debug.Debug.DBG.w("hidden line");
            _link.Comms.ConsoleCommand("debug w");
            Janus.Debug.Debug.DBG.w("shown line");
            _link.Comms.ConsoleCommand("debug");
            });
            Assert.DoesNotContain("hidden line", output);
            Assert.Contains("shown line", output);
            Assert.EndsWith("debug level: w" + Environment.NewLine, output);
        }

        [Fact]
        public void Web_API_lists_outputs_and_video_choices_and_applies_settings()
        {
            // Routes hang under the facade's CwsPath, and the device list is keyed by output
            // number.
            string api = "/cws" + _link.Comms.CwsPath + "/api/";
            Assert.Equal("Wall", JObject.Parse(Support.Get(api + "rx_device_list").body)["1"]["Name"]);

            JObject video = JObject.Parse(Support.Get(api + "video_settings").body);
            Assert.Equal("HD 720p 50Hz", video["FastVideoFormats"][0]["LABEL"]);
            Assert.Equal("HD 720p", video["SyncScaleVideoFormats"][0]["LABEL"]);
            Assert.Equal("sync_scale", video["VideoMode"]["Sync Scale"]);

            // Settings for output 4 are read back through rx_settings rather than taken from the
            // facade.
            var set = Support.Get(api + "set_video_settings?id=4&videomode=sync_scale&format=3&hdmimode=3");
            Assert.Equal(200, set.status);
            JToken output = JObject.Parse(Support.Get(api + "rx_settings").body)["4"];
            Assert.Equal("UHD 2160p", output["Format"]["LABEL"]);
            Assert.Equal("hdmi", output["HdmiMode"]);

            // A wrong or missing value is refused, and later requests are served.
            Assert.Equal(400, Support.Get(api + "set_video_settings?id=4&videomode=fast&format=x").status);
            Assert.Equal(400, Support.Get(api + "set_video_settings?id=4&videomode=sync").status);
            Assert.Equal(404, Support.Get(api + "unknown").status);
            Assert.Equal("sync", JObject.Parse(Support.Get(api + "rx_settings").body)["4"]["VideoMode"]);
        }

        [Fact]
        public void Web_page_is_served_from_the_driver_folder_and_stays_inside_it()
        {
            // With an empty driver path the page cannot be served and the route returns 503. Once
            // a folder is set and the page installed, the bare webview path redirects with 308. An
            // encoded path that climbs out of the folder gets 404, and so does index.exe.
            string webview = "/cws" + _link.Comms.CwsPath + "/webview";
            _link.Comms.SetDriverPath("");
            Assert.Equal(503, Support.Get(webview + "/index.html").status);

            _link.Comms.SetDriverPath("TestDriver");
            Support.InstallPage("/user/Data/UsedThirdPartyDrivers/TestDriver");

            Assert.Equal(308, Support.Get(webview).status);
            Assert.Contains("Output video settings", Support.Get(webview + "/index.html").body);
            Assert.Equal(404, Support.Get(webview + "/..%2F..%2FTestDriver%2Fwebview%2Findex.html").status);
            Assert.Equal(404, Support.Get(webview + "/index.exe").status);
        }
    }
}
