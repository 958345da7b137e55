/*
 * Command-line client that sends each text argument to HOST:PORT twice. First it sends them as
 * CMTP messages over one Translation and prints each reply's status, msgId and decoded body. Then
 * it sends them as UDP datagrams through a UdpService whose DataReceive handler prints whatever
 * arrives. The TCP side is disconnected before the UDP side starts.
 */
using System;
using System.Net;
using System.Threading;
using libnet;

namespace example
{
    /// <summary>
    /// 用法：example HOST PORT TEXT...
    /// 把每个 TEXT 作为一条消息发给 HOST:PORT 的服务器，并打印回复；
    /// 然后用 UDP 把每个 TEXT 发到 HOST:PORT，并打印收到的每个数据报
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: example HOST PORT TEXT...");
                // Exit code 2 means usage error, so a caller can tell it apart from the 0 returned
                // at the end.
                return 2;
            }

            ushort port = ushort.Parse(args[1]);
            var translation = new Translation();
            translation.IpAddress = args[0];
            translation.TcpPort = (short)port;

            for (int i = 2; i < args.Length; i++)
            {
                var reply = new Cmtp.cmtp_msg(4096);
                // The first text gets msgId 1, since i starts at 2. Only head.content_length bytes
                // of the 4096-byte reply buffer are decoded, so any bytes past the body are
                // ignored.
                int ret = translation.SendMsgAndReceive(i - 1, translation.Charset.GetBytes(args[i]), ref reply);
                string text = translation.Charset.GetString(reply.data, 0, (int)reply.head.content_length);
                Console.WriteLine("ret={0} msgId={1} reply={2}", ret, reply.head.msgId, text);
            }

            translation.disconnect();

            using (var udp = new UdpService())
            {
                udp.BroadcastAddress = IPAddress.Parse(args[0]);
                udp.Port = port;
                udp.DataReceive += (sender, e) =>
                    Console.WriteLine("udp from {0}: {1}", e.RemoteEP, udp.Charset.GetString(e.Data));
                for (int i = 2; i < args.Length; i++)
                {
                    Console.WriteLine("udp send {0}: ret={1}", args[i], udp.SendMessage(args[i]));
                }
                //等待回复
                Thread.Sleep(500);
            }
            return 0;
        }
    }
}
