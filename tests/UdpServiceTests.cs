/*
 * xUnit tests for UdpService against the shared cmtp_server, which sends each datagram's text
 * back. Replies are collected from DataReceive and compared after sorting, and sending after
 * Dispose must return 1.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using Xunit;

namespace libnet.Tests
{
    public class UdpServiceTests : IClassFixture<CmtpServer>
    {
        readonly CmtpServer server;

        public UdpServiceTests(CmtpServer server)
        {
            this.server = server;
        }

        [Fact]
        public void TextsComeBackThroughDataReceive()
        {
            // A BlockingCollection lets the test wait with a timeout for events, on whatever
            // thread they are raised.
            var received = new BlockingCollection<DataReceiveEventArgs>();
            using (var udp = new UdpService { BroadcastAddress = IPAddress.Loopback, Port = server.Port })
            {
                udp.DataReceive += (sender, e) => received.Add(e);
                Assert.Equal(0, udp.SendMessage("one"));
                Assert.Equal(0, udp.SendMessage("二"));

                var texts = new string[2];
                for (int i = 0; i < 2; i++)
                {
                    // Each datagram gets up to 5 seconds, and it must come from the server's
                    // loopback endpoint.
                    Assert.True(received.TryTake(out var e, TimeSpan.FromSeconds(5)));
                    Assert.Equal(new IPEndPoint(IPAddress.Loopback, server.Port), e.RemoteEP);
                    texts[i] = udp.Charset.GetString(e.Data);
                }
                // Datagrams may arrive in either order, so both sides are compared after an
                // ordinal sort.
                Array.Sort(texts, StringComparer.Ordinal);
                Assert.Equal(new[] { "one", "二" }, texts);
            }
        }

        [Fact]
        public void SendAfterDisposeFails()
        {
            var udp = new UdpService { BroadcastAddress = IPAddress.Loopback, Port = server.Port };
            udp.Dispose();
            Assert.Equal(1, udp.SendMessage("late"));
        }
    }
}
