/*
 * Sends text as datagrams to BroadcastAddress and Port and listens for replies on the same
 * UdpClient. The first successful SendMessage starts an asynchronous receive. Each completion
 * raises DataReceive and begins the next receive in its finally block, so receiving continues as a
 * loop. Dispose closes the client, which ends the pending receive with ObjectDisposedException,
 * and that case stops the loop. The endpoint is rebuilt from the current fields on each send, so
 * later changes to Port or BroadcastAddress apply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace libnet
{
    public class UdpService : System.IDisposable
    {
        /// <summary>
        /// 获取或设置字符集
        /// </summary>
        public Encoding Charset
        {
            get { return charset; }
            set { charset = value; }
        }

        private Encoding charset = Encoding.UTF8;

        /// <summary>
        /// 获取或设置端口
        /// </summary>
        public int Port
        {
            get { return port; }
            set { port = value; }
        }
        public IPAddress BroadcastAddress
        {
            get { return broadcastAddress; }
            set { broadcastAddress = value; }
        }
        private int port = 10001;
        private IPAddress broadcastAddress = IPAddress.Parse("224.0.0.1");

        /// <summary>
        /// 获取或设置收到数据回调
        /// </summary>
        public event System.EventHandler<DataReceiveEventArgs> DataReceive;

        /// <summary>
        /// 构造方法
        /// </summary>
        public UdpService()
        {
            // The client is not bound here; the first Send binds it to an automatic local port,
            // which the receive loop then listens on.
            this.Client = new System.Net.Sockets.UdpClient();
            this.OnDataReceiveCallBack = new System.AsyncCallback(OnDataReceive);

            //初始化通信端口地址
            ServerAddress = new System.Net.IPEndPoint(broadcastAddress, port);
            //防止 socket异常的一个解决办法，默认为true
            //操作系统的奇怪特性导致，当socket接受到icmp变为红色后不会断开，会报错，捕捉错误，抛弃数据报即可
            //每次发送udp数据之前，对客户端的Socket配置一下即可：
            const uint IOC_IN = 0x80000000;
            const uint IOC_VENDOR = 0x18000000;
            uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
            // The control call is made only on Windows, with a one-byte input of false; on other
            // systems the socket is left as created.
            if (OperatingSystem.IsWindows())
                Client.Client.IOControl((int)SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
        }
        /// <summary>
        /// 客户端
        /// </summary>
        private System.Net.Sockets.UdpClient Client;

        /// <summary>
        /// 服务器地址
        /// </summary>
        private System.Net.IPEndPoint ServerAddress;

        /// <summary>
        /// 异步接收回调
        /// </summary>
        private System.AsyncCallback OnDataReceiveCallBack;

        /// <summary>
        /// 接收循环是否已开始
        /// </summary>
        private bool receiving;

        /// <summary>
        /// 发送一个文本数据；UDP发送失败机率基本没有,实际项目中不做成功判断也可以
        /// 详情 参考：服务器的UDP同一端口发送与接收端口不同问题
        /// http://bbs.csdn.net/topics/390689629?page=1#post-399083846
        /// </summary>
        /// <param name="message">待发送的数据</param>
        /// <returns>成功返回0，发送失败返回1，开始接收失败返回2</returns>
        public int SendMessage(string message)
        {
            //发送数据
            try
            {
                var buffs = Charset.GetBytes(message);
                // Because the endpoint is rebuilt here, the value built in the constructor only
                // serves until the first send.
                ServerAddress = new System.Net.IPEndPoint(broadcastAddress, port);
                Client.Send(buffs, buffs.Length, ServerAddress);
            }
            catch (System.Exception)
            {
                // Any send error maps to 1. This includes a null message, and a call after
                // Dispose, when Client is null.
                return 1;
            }


            //异步接收消息
            try
            {
                // Only the first call starts a receive; each callback restarts one in finally.
                if (!receiving) Client.BeginReceive(OnDataReceiveCallBack, Client);
                // The flag is set only after BeginReceive returns without throwing, so a failed
                // start is retried on the next SendMessage.
                receiving = true;
                return 0;
            }
            catch (System.Exception)
            {
                return 2;
            }
        }

        //异步接收回调
        private void OnDataReceive(System.IAsyncResult async)
        {
            // A null client tells finally not to start another receive.
            System.Net.Sockets.UdpClient client = null;
            try
            {
                //获取客户端
                client = (System.Net.Sockets.UdpClient)async.AsyncState;

                //接收新数据
                System.Net.IPEndPoint remoteEP = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                // EndReceive replaces remoteEP with the sender's address; the Any/0 value only
                // satisfies the ref parameter.
                byte[] data = client.EndReceive(async, ref remoteEP);

                //触发收到数据事件
                System.EventHandler<DataReceiveEventArgs> handler = this.DataReceive;
                // Copying the delegate first avoids racing an unsubscribe. The handler runs on the
                // I/O callback thread with the UdpClient, not this service, as sender. Exceptions
                // it throws are swallowed by the general catch, and the loop goes on.
                if (handler != null) handler(client, new DataReceiveEventArgs(remoteEP, data));

            }
            catch (System.ObjectDisposedException)
            {
                //要忽略此异常
                client = null;
                // Returning with client null ends the loop once the client has been closed.
                return;
            }
            catch
            {
                //忽略其他异常
            }
            finally
            {
                //接收下一个数，此过程应放置在最终位置，以确保万无一失
                if (null != client) client.BeginReceive(OnDataReceiveCallBack, client);
            }
        }

        /// <summary>
        /// 释放相关资源
        /// </summary>
        public void Dispose()
        {
            // Closing completes the pending receive with ObjectDisposedException, which stops the
            // loop. Afterwards SendMessage returns 1, because Client is null.
            Client.Close();
            Client = null;
        }
    }
}
