/*
 * Runs one request and reply at a time over the native message library. SendMsgAndReceive locks
 * the instance and connects on demand while the socket field is zero. It then builds a fixed-size
 * message with class id 1, the caller's message id and the payload, sends it, and lets the native
 * receive fill the caller's struct. The socket field is the shared state: zero means not
 * connected. connection always runs init before connect, and disconnect always runs disconnect
 * before quit. Any send failure, or any negative receive result, drops the connection so that the
 * next call reconnects.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;

namespace libnet
{
    public class Translation
    {
        /// <summary>
        /// Sizes the payload buffer of every outgoing message and equals the SizeConst on
        /// cmtp_msg.data, so the array marshals as exactly that many bytes.
        /// </summary>
        internal static readonly int CMTPDataLength = 4096;
        //返回值：成功
        public static int CMTP_SUCCESS = 0;
        //返回值：失败
        public static int CMTP_FAILURE = -1;
        //返回值：连接已关闭
        public static int CMTP_CONNECTION_CLOSED = -2;

        //返回值：处理超时
        public static int CMTP_TIMEOUT = 99;

        /// <summary>
        /// 服务器 端口
        /// </summary>
        public Int16 TcpPort
        {
            get
            {
                return tcpPort;
            }
            set
            {
                tcpPort = value;
            }
        }

        /// <summary>
        /// 服务器 IP 地址
        /// </summary>
        public string IpAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                ipAddress = value;
            }
        }
        /// <summary>
        /// 字符编码
        /// </summary>
        public Encoding Charset
        {
            get
            {
                return charset;
            }
            set
            {
                charset = value;
            }
        }

        /// <summary>
        /// 超时时间，单位毫秒；默认为1秒
        /// </summary>
        public int Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                timeout = value;
            }
        }

        /// <summary>
        /// Holds the native descriptor; a negative connect result is never kept here, so any
        /// nonzero value is a live connection.
        /// </summary>
        int socket = 0;
        Int16 tcpPort = 8840;//服务器应该不会用这个端口
        string ipAddress = "192.168.3.221";
        Encoding charset = Encoding.UTF8;
        /// <summary>
        /// In this class it is used only as the wait for the instance lock, not as a network
        /// timeout.
        /// </summary>
        int timeout = 1000;

        //open
        public bool connection()
        {
            //ip地址为空则直接返回
            if (string.Empty == ipAddress)
            {
                return false;
            }

            //套接字值！=0，则先关闭
            if (0 != socket)
            {
                // disconnect also quits the library, which is why init is called again below.
                disconnect();
            }

            //初始化
            Cmtp.cmtp_init();

            //连接
            socket = Cmtp.cmtp_connect(ipAddress, tcpPort);

            //如果套接字小于0，返回错误
            if (0 > socket)
            {
                // Zero means not connected throughout this class, so a failed connect is reset to
                // it, and its init is paired with a quit here.
                Cmtp.cmtp_quit();
                socket = 0;
                return false;
            }

            //返回成功
            return true;
        }

        //close
        public bool disconnect()
        {

                try
                {
                    // Exceptions from the native calls are caught and ignored. If disconnect
                    // throws, quit and the reset to zero are skipped.
                    Cmtp.cmtp_disconnect(socket);

                    Cmtp.cmtp_quit();

                    socket = 0;
                }
                catch
                {

                }
            //始终返回成功
            return true;

        }
        /// <summary>
        /// 处理数据并返回数据
        /// </summary>
        /// 
        public int SendMsgAndReceive(int msgId, byte[] data, ref Cmtp.cmtp_msg outmsg)
        {
            
            // Callers are serialized on the instance. For example, with the default of 1000, a
            // caller still waiting after one second gets CMTP_TIMEOUT (99, a positive value)
            // without anything being sent.
            if (Monitor.TryEnter(this, timeout))
            {
                try
                {

                    //如果未连接，就连接
                    if (0 == socket)
                    {
                        //连接失败，那么返回连接已关闭
                        if (!connection())
                        {
                            // An empty address and a native connect failure both end up as -2
                            // here.
                            return CMTP_CONNECTION_CLOSED;
                        }
                    }

                    //构造数据
                    var msg = new Cmtp.cmtp_msg(CMTPDataLength);
                    // The message constructor already sets class id 1; it is set again here
                    // alongside the message id.
                    msg.head.classId = 1;
                    msg.head.msgId = (uint)msgId;

                    //如果数据为null，那么设置长度为0，否则设置为数据长度，并拷贝数据
                    if (null == data)
                    {
                        msg.head.content_length = 0;
                    }
                    else
                    {
                        msg.head.content_length = (uint)data.Length;
                        // The buffer holds CMTPDataLength bytes, so a longer payload makes
                        // Array.Copy throw. That exception leaves the method after finally
                        // releases the lock.
                        Array.Copy(data, msg.data, data.Length);
                    }

                    //发送数据
                    int ret = Cmtp.cmtp_send(socket, ref msg);
                    if (0 != ret)
                    {
                        // A nonzero send result is returned as is, so callers may see native codes
                        // besides the named ones; the connection is dropped so the next call
                        // reconnects.
                        disconnect();
                        return ret;
                    }

                    
                    //接收数据，失败则断开，下次调用时重新连接
                    ret = Cmtp.cmtp_recv(socket, ref outmsg);
                    // Zero and positive receive results keep the connection and are returned
                    // unchanged to the caller.
                    if (0 > ret) disconnect();
                    return ret;
                }
                finally
                {
                    // Runs on every exit path, including the early returns and exceptions, so the
                    // lock taken by TryEnter is always released.
                    Monitor.Exit(this);
                }
            }
            else
            {
                return CMTP_TIMEOUT;
            }
        }
    }
}
