/*
 * Runs the switcher driver and the extension side by side in one fixture, as the host would,
 * against a box started in its older-firmware mode. The tests check the driver's routing, serial,
 * CEC and debug handling. The extension is initialized before the box exists, so its first
 * recorded state is disconnected. The driver then starts the box, connects and waits for the last
 * device query before any test runs. BoxPort is kept so that the extension tests can restart the
 * box on the same port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Janus.Crestron.Liberty.IPEX6000;
using Janus.Crestron.Liberty.IPEX6000_8x8.IP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The part-002 switcher driver and the part-003 extension as the host runs them in one program,
    /// linked to a box with the older firmware. The extension starts first.
    /// </summary>
    public class Drivers6000
    {
        public readonly ControllerBox Box = new ControllerBox(ControllerBox.DEFAULT_DEVICES, new string[0], true);
        public readonly AVSwitch_Liberty_IPEX6000_8x8_IP Driver = new AVSwitch_Liberty_IPEX6000_8x8_IP();
        public readonly Extention_Liberty_IPEX6000_IP Extension = new Extention_Liberty_IPEX6000_IP();
        public readonly Recorder Seen = new Recorder();
        public readonly Dictionary<string, object> Screen = new Dictionary<string, object>();
        public int BoxPort;

        public Drivers6000()
        {
            // Committed can fire outside the test thread, so each write to Screen takes the same
            // lock the tests read under.
            Extension.Committed += (key, value) => { lock (Screen) Screen[key] = value; };
            Extension.ConnectedChanged += connected => Seen.Add("extension connected " + connected);
            Extension.Initialize();
            // Read immediately after Initialize and before the box is started, so it records
            // false.
            Seen.Add("extension started, connected " + Extension.Connected);

            Support.AddExtenders(Driver, 8, Seen);
            Driver.ConnectedChanged += connected => Seen.Add("connected " + connected);
            Driver.UserAttributeChanged += (id, label, value) => Seen.Add(id + ": " + value);
            BoxPort = Box.Start(0);
            Driver.Initialize(IPAddress.Loopback, BoxPort);
            Seen.WaitFor("connected True");
            // The devices are known once the box has been asked about the last of them.
            Box.Got("get display_status RX4_Office");
        }
    }

    [CollectionDefinition("Drivers6000")]
    public class CollectionDrivers6000 : ICollectionFixture<Drivers6000>
    {
    }

    [Collection("Drivers6000")]
    public class SwitcherTests
    {
        readonly Drivers6000 _switcher;

        public SwitcherTests(Drivers6000 switcher)
        {
            _switcher = switcher;
        }

        [Fact]
        public void Start_connects_and_the_web_configuration_link_opens_the_page()
        {
            Assert.True(_switcher.Seen.Has("connected True"));
            string link = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("CRESTRON_WEB_PORT") + "/cws/liberty_arranger/webview";
            Assert.True(_switcher.Seen.Has("WebConfiguration: To configure advanced functionality in your driver system, navigate to: " + link));

            // The host puts the driver's page into its folder on the processor.
            Support.InstallPage("/user/Data/UsedThirdPartyDrivers/AVSwitch_Liberty_IPEX6000_8x8_IP");
            using (var client = new System.Net.Http.HttpClient())
                Assert.Contains("Output video settings", client.GetStringAsync(link).Result);
        }

        [Fact]
        public void Routes_reach_the_box_as_joins_and_an_empty_id_is_ignored()
        {
            _switcher.Driver.RouteVideoInput("input1", "output2");
            // With no video settings stored for output 2, the join carries the default size 1280
            // 720 50.
            Assert.True(_switcher.Box.Got("join fast TX1_Camera RX2_Bar size 1280 720 50"));
            // One audio route yields two joins, audio_a and audio_d, for the same transmitter and
            // receiver.
            _switcher.Driver.RouteAudioInput("input3", "output4");
            Assert.True(_switcher.Box.Got("join audio_a TX3_Player RX4_Office"));
            Assert.True(_switcher.Box.Got("join audio_d TX3_Player RX4_Office"));
            // An empty input or a null output turns these calls into no-ops; a 300 ms wait checks
            // that the join a route to output 3 would send never arrives.
            _switcher.Driver.RouteVideoInput("", "output3");
            _switcher.Driver.RouteAudioInput("input2", null);
            Assert.False(_switcher.Box.Got("join fast TX2_Laptop RX3_Lobby size 1280 720 50", 300));
        }

        [Fact]
        public void Text_goes_out_of_a_COM_port_as_escaped_bytes_and_serial_notices_come_in()
        {
            _switcher.Driver.SendToPort(_switcher.Driver.Port("COMM_OUT#2"), "Hello");
            // Each byte becomes an uppercase \x escape inside quotes, so H is \x48 and "?" is
            // \x3F. COMM_IN#1 sends to the transmitter TX1_Camera.
            Assert.True(_switcher.Box.Got("send serial RX2_Bar \"\\x48\\x65\\x6C\\x6C\\x6F\""));
            _switcher.Driver.SendToPort(_switcher.Driver.Port("COMM_IN#1"), "?");
            Assert.True(_switcher.Box.Got("send serial TX1_Camera \"\\x3F\""));

            // Receivers report on COMM_OUT ports and transmitters on COMM_IN ports.
            _switcher.Box.Send("notify serial 'RX2_Bar' OK>");
            _switcher.Box.Send("notify serial 'TX1_Camera' ON");
            Assert.True(_switcher.Seen.WaitFor("COMM_OUT#2 got OK>"));
            Assert.True(_switcher.Seen.WaitFor("COMM_IN#1 got ON"));
        }

        [Fact]
        public void CEC_text_goes_out_as_hex()
        {
            // Each character becomes two hex digits with no separator, so "AB" is sent as 4142.
            _switcher.Driver.SendToPort(_switcher.Driver.Port("cecOutput2"), "AB");
            Assert.True(_switcher.Box.Got("send cec RX2_Bar 4142"));
        }

        [Fact]
        public void Support_attribute_runs_debug_commands_and_an_empty_value_is_ignored()
        {
            // The empty value is dropped after "debug e", and the route call that follows, below
            // level e, prints nothing.
            string output = Support.Console(() =>
            {
            _switcher.Driver.SetUserAttribute("Support", "debug e");
            _switcher.Driver.SetUserAttribute("Support", "");
            _switcher.Driver.RouteVideoInput("input4", "output1");
            });
            Assert.Contains("debug level: e", output);
            Assert.DoesNotContain("RouteVideoInput", output);
        }
    }
}
