/*
 * Test fixture that runs the cmtp_server executable next to the test binaries on a free loopback
 * port. The constructor blocks until the server prints its first line, and Dispose kills the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace libnet.Tests
{
    /// <summary>
    /// 在 127.0.0.1 的空闲端口上启动 stubs/cmtp 的替身服务器 cmtp_server
    /// </summary>
    public sealed class CmtpServer : IDisposable
    {
        public int Port { get; } = FreePort();

        readonly Process process;

        public CmtpServer()
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "cmtp_server"), Port.ToString());
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            //等待服务器开始监听
            process.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port. Stop releases it so the child process can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
