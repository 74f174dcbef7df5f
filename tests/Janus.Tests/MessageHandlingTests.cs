using System.Collections.Generic;
using System.Linq;
using Janus.Crestron.Liberty.IPEX6000;
using Xunit;

namespace Tests
{
    public class MessageHandlingTests
    {
        [Fact]
        public void Arranger_link_sends_matches_replies_retries_takes_unsolicited_lines_and_reconnects()
        {
            using (var peer = new LinePeer())
            {
                var arranger = new Arranger();
                var states = new List<string>();
                var configuration = new List<string>();
                var serial = new List<string>();
                arranger.ConnectionStatus += (s, e) => states.Add(e.Strings[0]);
                arranger.ConfigurationStatus += (s, e) => configuration.Add(e.Strings[0]);
                arranger.SerialDataFeedback += (s, e) => serial.Add(e.Strings[0] + " " + e.Integers[0] + " " + e.Strings[1]);

                arranger.CreateTCPConnection("127.0.0.1", (ushort)peer.Port);
                peer.Accept();
                Assert.Null(peer.ReadLine(300));
                peer.Send("Connection Successful");
                Assert.Equal("get devices all", peer.ReadLine());
                Assert.Equal("CONNECTED", states.Last());

                // The reply is matched by the command's pattern and handed to its handler.
                // A notice that arrives right behind the reply is handled too.
                peer.Send("get devices success [\"TX1_Cam-001122334455\",\"RX1_Wall-001122334466\"]\rnotify serial 'RX1_Wall' early");
                Assert.True(Support.WaitFor(() => configuration.Contains("Configuration Correct! TX Count : 1, RX Count : 1")));
                Assert.True(Support.WaitFor(() => serial.Contains("OUT 1 early")));

                // One command at a time: unanswered, it is sent again after 2000 ms, then dropped.
                Assert.Equal("get status TX1_Cam video 0", peer.ReadLine());
                Assert.Null(peer.ReadLine(1500));
                Assert.Equal("get status TX1_Cam video 0", peer.ReadLine(1000));
                Assert.Equal("get video_status TX1_Cam", peer.ReadLine(2500));

                // A line nobody asked for is handled while a command waits; an ERROR answers it.
                peer.Send("notify serial 'RX1_Wall' hello");
                Assert.True(Support.WaitFor(() => serial.Contains("OUT 1 hello")));
                peer.Send("ERROR busy");
                Assert.Equal("get status RX1_Wall video 0", peer.ReadLine());

                // The far end closes: the link reports it and opens again.
                peer.Drop();
                Assert.True(Support.WaitFor(() => states.Last() == "DISCONNECTED"));
                peer.Accept(8000);
                peer.Send("Connection Successful");
                Assert.Equal("get devices all", peer.ReadLine());
                Assert.Equal("CONNECTED", states.Last());
            }
        }
    }
}
