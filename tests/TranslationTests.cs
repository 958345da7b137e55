/*
 * xUnit tests for Translation, run against a cmtp_server that answers each request with the same
 * msgId and body, and in the last test against a scripted TcpListener. They cover echoed replies,
 * connecting and disconnecting, unreachable addresses, timeout on a held lock, and recovery after
 * the server drops the connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace libnet.Tests
{
    /// <summary>
    /// IClassFixture starts one server for the whole class, and every test in it shares that
    /// server.
    /// </summary>
    public class TranslationTests : IClassFixture<CmtpServer>
    {
        readonly CmtpServer server;

        public TranslationTests(CmtpServer server)
        {
            this.server = server;
        }

        Translation Connect(int port)
        {
            // The unchecked cast lets ports above 32767 wrap to a negative short instead of
            // throwing, e.g. 40000 becomes -25536.
            return new Translation { IpAddress = "127.0.0.1", TcpPort = unchecked((short)port) };
        }

        [Fact]
        public void RequestComesBackAsReply()
        {
            var translation = Connect(server.Port);
            try
            {
                var first = new Cmtp.cmtp_msg(4096);
                var second = new Cmtp.cmtp_msg(4096);
                // Two sends on one Translation check that the second request still gets its own
                // msgId and body back.
                Assert.Equal(0, translation.SendMsgAndReceive(7, new byte[] { 1, 2, 3 }, ref first));
                Assert.Equal(0, translation.SendMsgAndReceive(8, translation.Charset.GetBytes("你好"), ref second));

                Assert.Equal(7u, first.head.msgId);
                Assert.Equal(3u, first.head.content_length);
                Assert.Equal(new byte[] { 1, 2, 3 }, first.data[..3]);
                Assert.Equal(8u, second.head.msgId);
                Assert.Equal("你好", translation.Charset.GetString(second.data, 0, (int)second.head.content_length));

                var empty = new Cmtp.cmtp_msg(4096);
                // A null body is sent as an empty message, so the echoed reply has content_length
                // 0.
                Assert.Equal(0, translation.SendMsgAndReceive(9, null, ref empty));
                Assert.Equal(9u, empty.head.msgId);
                Assert.Equal(0u, empty.head.content_length);
            }
            finally
            {
                translation.disconnect();
            }
        }

        [Fact]
        public void ConnectsReconnectsAndDisconnects()
        {
            var translation = Connect(server.Port);
            Assert.True(translation.connection());
            // Calling connection while already connected still reports success.
            Assert.True(translation.connection());
            Assert.True(translation.disconnect());
        }

        [Fact]
        public void NothingListeningOrNoAddressIsNoConnection()
        {
            // FreePort released this port, so nothing listens on it and connecting fails.
            var translation = Connect(CmtpServer.FreePort());
            Assert.False(translation.connection());
            var reply = new Cmtp.cmtp_msg(4096);
            Assert.Equal(Translation.CMTP_CONNECTION_CLOSED, translation.SendMsgAndReceive(1, null, ref reply));

            translation.IpAddress = string.Empty;
            Assert.False(translation.connection());
        }

        [Fact]
        public void LockHeldLongerThanTimeoutTimesOut()
        {
            var translation = Connect(server.Port);
            translation.Timeout = 100;
            using var held = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            // The holder thread locks the Translation object itself, and SendMsgAndReceive must
            // then give up after the 100 ms Timeout with CMTP_TIMEOUT.
            var holder = new Thread(() =>
            {
                lock (translation)
                {
                    held.Set();
                    release.Wait();
                }
            });
            holder.Start();
            // Waiting for held makes sure the lock is taken before the send starts.
            held.Wait();

            var reply = new Cmtp.cmtp_msg(4096);
            Assert.Equal(Translation.CMTP_TIMEOUT, translation.SendMsgAndReceive(1, null, ref reply));
            // The lock is released only after the assert, then the holder is joined so no thread
            // outlives the test.
            release.Set();
            holder.Join();
        }

        [Fact]
        public void ServerClosingTheConnectionIsConnectionClosedThenReconnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var translation = Connect(((IPEndPoint)listener.LocalEndpoint).Port);
            var closer = new Thread(() =>
            {
                //读完请求的包头后关闭连接；下一个连接原样返回包头
                using (var client = listener.AcceptTcpClient())
                    client.GetStream().ReadExactly(new byte[32]);
                using var next = listener.AcceptTcpClient();
                var head = new byte[32];
                next.GetStream().ReadExactly(head);
                next.GetStream().Write(head);
            }) { IsBackground = true };
            closer.Start();

            var reply = new Cmtp.cmtp_msg(4096);
            // The first request's 32-byte head is read and then the socket is closed, which must
            // surface as CMTP_CONNECTION_CLOSED.
            Assert.Equal(Translation.CMTP_CONNECTION_CLOSED, translation.SendMsgAndReceive(1, null, ref reply));
            // The next call must reconnect on its own; the echoed head carries msgId 2 back.
            Assert.Equal(0, translation.SendMsgAndReceive(2, null, ref reply));
            Assert.Equal(2u, reply.head.msgId);
            closer.Join();
            listener.Stop();
            translation.disconnect();
        }
    }
}
