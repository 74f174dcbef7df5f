/*
 * Drives one switcher driver against a simulated controller box on loopback and checks both the
 * lines the box receives and the events the driver raises. Switcher5100 is built once for the
 * whole collection. It wires the driver's extenders and events into a Recorder, starts the box and
 * initializes the driver against the port the box returns. It then blocks until the connection and
 * the last device query have happened. Every test shares that live driver, so DeclarationOrder
 * keeps the written order and lets the final test dispose it without cutting off the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Janus.Crestron.Liberty.IPEX_Series;
using Janus.Crestron.Liberty.IPEX5100_32x32.IP;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>The part-004 switcher driver as the host starts it.</summary>
    public class Switcher5100
    {
        /// <summary>
        /// The digits in the ids, not their place in the list, give the port numbers: input3 routes
        /// to TX3_Player although it is the second entry. RX2_Bar is the last entry, so its status
        /// query marks discovery as done.
        /// </summary>
        public readonly ControllerBox Box = new ControllerBox("TX1_Camera=00:1E:C0:00:00:01,TX3_Player=00:1E:C0:00:00:03,RX1_Wall=00:1E:C0:00:01:01,RX2_Bar=00:1E:C0:00:01:02",
                                                              new string[0], false);
        public readonly AVSwitch_Liberty_IPEX5100_32x32_IP Driver = new AVSwitch_Liberty_IPEX5100_32x32_IP();
        public readonly Recorder Seen = new Recorder();
        /// <summary>
        /// Set once by the constructor and read by the first test, which expects false because the
        /// driver connects only after a start delay.
        /// </summary>
        public bool ConnectedWithinHalfASecond;

        public Switcher5100()
        {
            Support.AddExtenders(Driver, Driver.SwitcherSize, Seen);
            Driver.ConnectedChanged += connected => Seen.Add("connected " + connected);
            Driver.UserAttributeChanged += (id, label, value) => Seen.Add(id + ": " + label + " " + value);
            Driver.Initialize(IPAddress.Loopback, Box.Start(0));
            // The 500 ms wait only records whether the connection came early; the next wait, with
            // the default timeout, is the one that blocks until it arrives.
            ConnectedWithinHalfASecond = Seen.WaitFor("connected True", 500);
            Seen.WaitFor("connected True");
            Box.Got("get display_status RX2_Bar");
        }

        public AudioVideoExtender Get(string id)
        {
            return Driver.Extenders.First(e => e.ApiIdentifier == id);
        }
    }

    [CollectionDefinition("Switcher5100")]
    public class CollectionSwitcher5100 : ICollectionFixture<Switcher5100>
    {
    }

    /// <summary>Runs the tests in the order they are written: the last one disposes the driver.</summary>
    public class DeclarationOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Metadata tokens of methods in one class follow their declaration order, so sorting
            // by them reproduces the source order; the cast holds for test cases found by xUnit's
            // reflection discovery.
            return testCases.OrderBy(t => ((ReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }

    [Collection("Switcher5100")]
    [TestCaseOrderer("Tests.DeclarationOrder", "Driver5100.Tests")]
    public class SwitcherTests
    {
        readonly Switcher5100 _switcher;

        public SwitcherTests(Switcher5100 switcher)
        {
            _switcher = switcher;
        }

        [Fact]
        public void Start_connects_a_second_later_as_IPEX5100_and_links_the_page()
        {
            Assert.False(_switcher.ConnectedWithinHalfASecond);
            Assert.True(_switcher.Seen.Has("connected True"));
            Assert.True(_switcher.Box.Got("get status RX1_Wall video"));
            string link = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("CRESTRON_WEB_PORT") + "/cws/liberty_arranger/webview";
            Assert.True(_switcher.Seen.Has("WebConfiguration: Click here to configure the integration with the Liberty. " + link));

            Support.InstallPage("/user/Data/UsedThirdPartyDrivers/AVSwitch_Liberty_IPEX5100_32x32_IP");
            using (var client = new System.Net.Http.HttpClient())
                Assert.Contains("Output video settings", client.GetStringAsync(link).Result);
        }

        [Fact]
        public void Routes_reach_the_box_as_IPEX5100_joins_and_an_empty_id_is_ignored()
        {
            // The resolution stored for output 2 through the web API is what the next video join
            // to output 2 carries as its size.
            Assert.Equal(200, Support.Get("/cws/liberty_arranger/api/set_video_settings?id=2&resolution=6").status);
            _switcher.Driver.RouteVideoInput("input1", "output2");
            Assert.True(_switcher.Box.Got("join video TX1_Camera RX2_Bar size 1080p60"));
            _switcher.Driver.RouteAudioInput("input3", "output2");
            Assert.True(_switcher.Box.Got("join audio TX3_Player RX2_Bar"));
            // An empty output or a null input makes the route call a no-op; the 300 ms wait finds
            // no audio join at the box.
            _switcher.Driver.RouteAudioInput("input1", "");
            _switcher.Driver.RouteVideoInput(null, "output2");
            Assert.False(_switcher.Box.Got("join audio TX1_Camera RX2_Bar", 300));
        }

        [Fact]
        public void Extender_volume_and_mute_follow_the_driver_the_facade_and_the_box_polls()
        {
            _switcher.Driver.ExtenderSetVolume(_switcher.Get("OUTPUT#2"), 40);
            Assert.True(_switcher.Box.Got("set volume RX2_Bar 40"));
            Assert.Equal(40u, _switcher.Get("OUTPUT#2").Volume);

            // A separately created ArrangerComms reaches the same driver, so its mute shows on the
            // extender straight away.
            var comms = new ArrangerComms();
            comms.MuteOn(2);
            Assert.True(_switcher.Get("OUTPUT#2").Muted);
            // These raw commands change the box behind the driver's back, so the extenders learn
            // of them only from the box polls, hence the 75 s waits.
            comms.CustomCommand("set volume RX2_Bar 65\r");
            comms.CustomCommand("set video_mute RX1_Wall true\r");
            Assert.True(Support.WaitFor(() => _switcher.Get("OUTPUT#2").Volume == 65, 75000));
            Assert.True(Support.WaitFor(() => _switcher.Get("OUTPUT#1").Muted, 75000));
        }

        [Fact]
        public void Text_goes_both_ways_through_COM_ports_and_CEC_goes_out_as_hex()
        {
            // Serial text goes out as quoted lowercase \x escapes, one per byte, while CEC text
            // goes out as bare hex pairs: "AB" becomes 4142.
            _switcher.Driver.SendToPort(_switcher.Driver.Port("COMM_OUT#2"), "Hello");
            Assert.True(_switcher.Box.Got("send serial RX2_Bar \"\\x48\\x65\\x6c\\x6c\\x6f\""));
            _switcher.Driver.SendToPort(_switcher.Driver.Port("cecOutput2"), "AB");
            Assert.True(_switcher.Box.Got("send cec RX2_Bar 4142"));

            // A serial notice from a receiver surfaces on its COMM_OUT port and one from a
            // transmitter on its COMM_IN port, numbered by the device's digit.
            _switcher.Box.Send("notify serial 'RX2_Bar' OK>");
            _switcher.Box.Send("notify serial 'TX1_Camera' ON");
            Assert.True(_switcher.Seen.WaitFor("COMM_OUT#2 got OK>"));
            Assert.True(_switcher.Seen.WaitFor("COMM_IN#1 got ON"));
        }

        [Fact]
        public void Support_attribute_runs_debug_commands_and_an_empty_value_is_ignored()
        {
            // After "debug e" the null value is dropped, and the route call that follows, below
            // that level, prints nothing.
            string output = Support.Console(() =>
            {
            _switcher.Driver.SetUserAttribute("Support", "debug e");
            _switcher.Driver.SetUserAttribute("Support", null);
            _switcher.Driver.RouteAudioInput("input1", "output1");
            });
            Assert.Contains("debug level: e", output);
            Assert.DoesNotContain("RouteAudioInput", output);
        }

        [Fact]
        public void Dispose_stops_the_start_timer_and_the_link()
        {
            // A driver disposed straight after Initialize must not dial out: with its start timer
            // stopped, the peer sees no connection within 1.5 s.
            using (var peer = new LinePeer())
            {
                var early = new AVSwitch_Liberty_IPEX5100_32x32_IP();
                early.Initialize(IPAddress.Loopback, peer.Port);
                early.Dispose();
                Assert.Throws<TimeoutException>(() => peer.Accept(1500));
            }
            // Disposing the shared driver drops its link, so this test has to stay last.
            _switcher.Driver.Dispose();
            Assert.True(_switcher.Seen.WaitFor("connected False"));
        }
    }
}
