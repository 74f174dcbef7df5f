/*
 * Exercises the shared library pieces one by one, using real loopback sockets, the test web host
 * and plain values. The pieces are the HTTP server, the TCP and UDP clients, the UDP copy of debug
 * lines, the persisted store, the poller, the level handler, and the address and text helpers.
 * Each test builds the objects it needs and disposes or stops them itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Crestron.SimplSharp.Net.Http;
using Janus.Comms;
using Janus.Components;
using Janus.MessageHandler;
using Janus.Persist;
using Janus.Poller;
using Janus.Utils;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        class Answer : IServerRequestHandler
        {
            public void HandleResponse(OnHttpRequestArgs e)
            {
                // Answers 200 only for /wake and 404 for any other path, and echoes the path so
                // the test can see which one the server handed over.
                e.Response.Code = e.Request.Path == "/wake" ? 200 : 404;
                e.Response.ContentString = "path " + e.Request.Path;
            }
        }

        [Fact]
        public void HTTPServer_hands_a_real_request_to_its_handler()
        {
            int port = Support.FreePort();
            var server = new HTTPServer();
            server.Initialise(port, new Answer());
            // StopListener sits in finally so the port is released even when an assertion fails.
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    var response = client.GetAsync("http://127.0.0.1:" + port + "/wake").Result;
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("path /wake", response.Content.ReadAsStringAsync().Result);
                    Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("http://127.0.0.1:" + port + "/other").Result.StatusCode);
                }
            }
            finally
            {
                server.StopListener();
            }
        }

        [Fact]
        public void Asynchronous_sends_report_the_bytes_sent_once()
        {
            // Both clients report into one list, so the final check also catches any extra count:
            // "ping\r" is 5 bytes and "pong" is 4, giving exactly [5, 4].
            var sent = new List<int>();
            using (var peer = new LinePeer())
            {
                var tcp = new TCPSocketClient();
                tcp.DataTX += (s, n) => sent.Add(n);
                tcp.Initialise("127.0.0.1", peer.Port, 100);
                tcp.Connect();
                // The peer has to accept before IsConnected can turn true; ReadLine returns the
                // line without its \r.
                peer.Accept();
                Assert.True(Support.WaitFor(() => tcp.IsConnected));
                tcp.SendDataASync(Encoding.ASCII.GetBytes("ping\r"));
                Assert.Equal("ping", peer.ReadLine());
                Assert.True(Support.WaitFor(() => sent.Contains(5)));
                tcp.Dispose();
            }
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var udp = new UDP();
                udp.DataTX += (s, n) => sent.Add(n);
                udp.ConnectTo("127.0.0.1", ((IPEndPoint)listener.Client.LocalEndPoint).Port);
                udp.SendDataASync(Encoding.ASCII.GetBytes("pong"));
                IPEndPoint from = null;
                Assert.Equal("pong", Encoding.ASCII.GetString(listener.Receive(ref from)));
                Assert.True(Support.WaitFor(() => sent.Contains(4)));
                udp.Dispose();
            }
            // An accepted send is reported by its callback alone, not first as a failure.
            Assert.Equal(new[] { 5, 4 }, sent);
        }

        [Fact]
        public void Debug_lines_are_copied_to_the_UDP_listener_the_web_route_names()
        {
            var arranger = new Janus.Crestron.Liberty.IPEX6000.Arranger();
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                // Without a port the route answers 400; with one it answers 200 and names the
                // address and port it will copy to.
                Assert.Equal(400, Support.Get("/cws" + arranger.CwsPath + "/debug?address=127.0.0.1").status);
                var answer = Support.Get("/cws" + arranger.CwsPath + "/debug?address=127.0.0.1&port=" + port);
                Assert.Equal(200, answer.status);
                Assert.Contains("127.0.0.1:" + port, answer.body);

                Janus.Debug.Debug.DBG.e("broadcast check");
                // Other debug lines may arrive first, so datagrams are read until one holds the
                // text. The 3 s timeout makes Receive throw instead of hanging when nothing comes.
                listener.Client.ReceiveTimeout = 3000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                string received = "";
                while (!received.Contains("broadcast check"))
                    received = Encoding.UTF8.GetString(listener.Receive(ref from));
                Assert.Contains("[E] Janus: broadcast check", received);
            }
        }

        [Fact]
        public void DataStore_values_are_read_back_by_a_new_instance()
        {
            // Disposing the first store before the second opens makes the read come from what was
            // saved, not from the same instance; a missing key returns false.
            using (var store = new DataStore("test_store"))
                store.SetString("key", "value");
            string value;
            using (var store = new DataStore("test_store"))
            {
                Assert.True(store.GetString("key", out value));
                Assert.False(store.GetString("missing", out _));
            }
            Assert.Equal("value", value);
        }

        [Fact]
        public void Poller_repeats_items_in_turn_replaces_a_tag_and_drops_single_polls()
        {
            // An empty poller yields null. In the trace, a and b repeat and once is a single poll.
            // Adding b2 with tag B removes b and puts b2 at the back, giving a, once, b2. The
            // single poll is then gone, leaving a and b2 in turn.
            var poller = new Poller();
            Assert.Null(poller.GetNextPollMessage());
            poller.Add(new MessageItem("a"), "A", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            poller.Add(new MessageItem("b"), "B", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            poller.Add(new MessageItem("once"), "O", Poller.PRIORITY_LOW, 0);
            poller.Add(new MessageItem("b2"), "B", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            var order = new List<object>();
            for (int i = 0; i < 5; i++)
                order.Add(poller.GetNextPollMessage().Msg.Message);
            Assert.Equal(new object[] { "a", "once", "b2", "a", "b2" }, order);
        }

        [Fact]
        public void LevelHandler_scales_steps_clamps_and_reports_the_device_level()
        {
            var sent = new List<float>();
            var reported = new List<float>();
            // With FeedbackExpected false, every change is reported as feedback as well as sent.
            // Trace: 40% is analog 26214 (0.4 × 65535), and analog 32768 is 50%. With a step of
            // 60, up from 50 clamps to 100, down gives 40, and down again clamps -20 to 0.
            var level = new LevelHandler(0, 100) { FeedbackExpected = false };
            level.onOutputLevelChange = l => sent.Add(l);
            level.onFeedbackLevelChange = l => reported.Add(l);

            level.SetPercentLevel = 40;
            Assert.Equal(40, level.Level);
            Assert.Equal(26214, (int)level.AnalogLevel);
            level.SetAnalogLevel = 32768;
            Assert.Equal(50, level.PercentLevel);
            level.Step = 60;
            level.StepUp();
            level.StepDown();
            level.StepDown();
            Assert.Equal(new float[] { 40, 50, 100, 40, 0 }, sent);

            // This handler expects feedback, so setting Level sends the value but leaves Level at
            // 0 until the device reports 30. The repeated 30 is reported only once.
            var device = new LevelHandler(0, 100);
            device.onFeedbackLevelChange = l => reported.Add(l);
            device.Level = 30;
            Assert.Equal(0, device.Level);
            device.UpdateLevelToActualValue(30);
            device.UpdateLevelToActualValue(30);
            Assert.Equal(30, device.PercentLevel);
            Assert.Equal(new float[] { 40, 50, 100, 40, 0, 30 }, reported);
        }

        [Fact]
        public void Utils_check_addresses_and_parse_text()
        {
            Assert.True(IP.validateIPv4Address("192.168.1.255"));
            Assert.False(IP.validateIPv4Address("192.168.1.256"));
            Assert.False(IP.validateIPv4Address("localhost"));
            Assert.False(IP.validateIPv4Address(null));
            Assert.True(IP.validateNetMask("255.255.240.0"));
            Assert.False(IP.validateNetMask("255.0.255.0"));
            Assert.False(IP.validateNetMask("255.255.250.0"));
            Assert.Equal("255.255.0.0", IP.defaultSubnet("172.16.0.1"));
            // MACs take either case but need six groups. Normalising turns dashes into colons and
            // uppercases the letters, and text that is not a MAC comes back unchanged.
            Assert.True(IP.validateMacAddress("00:1e:C0:00:01:0a"));
            Assert.False(IP.validateMacAddress("00:1e:C0:00:01"));
            Assert.Equal("AA:BB:CC:DD:EE:FF", IP.normaliseMacAddress("aa-bb-cc-dd-ee-ff"));
            Assert.Equal("abc", IP.normaliseMacAddress("abc"));
            Assert.True(Email.validateEmail("a.b@example.com"));
            Assert.False(Email.validateEmail("a.b@example"));

            // Traces: 1,3-5 expands to 1,3,4,5, and the reversed 5-3 adds nothing, leaving 1,2. A
            // string holding only a range yields no numbers, and non-numeric text throws
            // FormatException.
            Assert.Equal(new[] { 1, 3, 4, 5 }, StringHelpers.RangeToList("1,3-5"));
            Assert.Equal(new[] { 1, 2 }, StringHelpers.RangeToList("1,5-3,2"));
            Assert.Empty(StringHelpers.RangeToList("3-5"));
            Assert.Throws<FormatException>(() => StringHelpers.RangeToList("x"));
            Assert.Equal("Hello World", JStrings.Capitalise("hello world"));
            // Under an hour no hour field is shown (75 s is 1:15), and hours do not wrap at a day
            // (90000 s is 25:00:00).
            Assert.Equal("1:15", JStrings.FormatSecondsAsHMMSS(75));
            Assert.Equal("25:00:00", JStrings.FormatSecondsAsHMMSS(90000));
            Assert.Equal("a &lt;b&gt; &amp;", JStrings.EscapeForHTML("a <b> &"));
            Assert.Equal(-42L, Long.ParseOrNull("-42"));
            // Embedded spaces and values beyond the range of long give null rather than throwing.
            Assert.Null(Long.ParseOrNull("4 2"));
            Assert.Null(Long.ParseOrNull("99999999999999999999"));
            // Only the first 2 bytes are written, with the separator between them but not before
            // the first.
            Assert.Equal("41\\x42", Janus.Debug.Debug.hexify(Encoding.ASCII.GetBytes("ABC"), 2, "\\x"));
        }
    }
}
