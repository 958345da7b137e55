/*
 * Declares sequential-layout mirrors of the native message header and message, plus the native
 * entry points. Translation calls init then connect, and pairs disconnect with quit. Send and
 * receive pass cmtp_msg by ref, so the whole header and data buffer is marshalled in and back out
 * on each call.
 */
using System;
using System.Runtime.InteropServices;

namespace libnet
{
    public class Cmtp
    {
        //与C++通信结构体必须按照C++ 的方式来排序，所以必须使用 LayoutKind.Sequential
        [StructLayout(LayoutKind.Sequential)]
        public struct cmtp_header
        {
            public uint classId;
            public uint msgId;
            public uint type;
            public uint content_length;
            /// <summary>
            /// Marshalled as one byte (the default ANSI char), as the native char.
            /// </summary>
            public char is_length_fixed;
            public uint ver;
            //字节数组固定长度大小
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]//指定固定长度必须用MarSharAs
            public byte[] reserved;
            //包头初始化
            public cmtp_header(int n)
            {
                // The defaults are class id 1 and flag 'F', with every other numeric field zero.
                classId = 1;
                msgId = 0;
                type = 0;
                content_length = 0;
                is_length_fixed = 'F';
                ver = 0;
                reserved = new byte[8];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct cmtp_msg
        {
            public cmtp_header head;
            //字节数组固定长度大小
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]//指定固定长度必须用MarSharAs
            public byte[] data;

            //数据消息初始化cmtp_header
            public cmtp_msg(int n)
            {
                head = new cmtp_header(8);
                // Callers should pass the SizeConst length. Translation passes CMTPDataLength,
                // which equals it.
                data = new byte[n];
            }
        }

        /// <summary>
        /// The address string is marshalled with DllImport's default ANSI character set. A negative
        /// result is treated as failure by Translation.
        /// </summary>
        [DllImport("libcmtp.dll")]
        internal static extern int cmtp_connect(String addr, Int16 port);

        [DllImport("libcmtp.dll")]
        internal static extern void cmtp_disconnect(int socketfd);

        [DllImport("libcmtp.dll")]
        internal static extern int cmtp_send(int socketfd, ref cmtp_msg msg);

        /// <summary>
        /// The native side writes the reply into the caller's struct through the ref parameter.
        /// </summary>
        [DllImport("libcmtp.dll")]
        internal static extern int cmtp_recv(int socketfd, ref cmtp_msg msg);

        [DllImport("libcmtp.dll")]
        internal static extern void cmtp_init();

        [DllImport("libcmtp.dll")]
        internal static extern void cmtp_quit();
    }
}
