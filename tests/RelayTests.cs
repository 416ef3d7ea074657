/*
 * Checks the relay end to end and PickCommand alone. The first test runs Program.Main on a
 * background thread, with a socat pty whose far end runs cat as the serial board, so bytes written
 * to the port come back and go out on PORT_DATA, where the test listens. The second test traces
 * PickCommand over two fills.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ScratchAgent
{
    public class RelayTests
    {
        /// <summary>
        /// The relay as Program starts it, with socat's echoing pty as the serial board.
        /// </summary>
        [Fact]
        public void CommandReachesBoardAndEchoComesBack()
        {
            string board = "/tmp/scratchagent-test-board";
            Process socat = Process.Start("socat", "pty,rawer,link=" + board + " SYSTEM:cat");
            try
            {
                // SpinUntil returns false after 5 seconds instead of throwing, so the test goes on
                // either way.
                SpinWait.SpinUntil(() => File.Exists(board), 5000);
                new Thread(() => Program.Main(new[] { board })) { IsBackground = true }.Start();
                SpinWait.SpinUntil(() => Global.udpCom != null, 5000);

                using (UdpClient data = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpCom.PORT_DATA)))
                using (UdpClient sender = new UdpClient())
                {
                    data.Client.ReceiveTimeout = 5000;
                    // No HID device here: the frame goes nowhere, and none of it may stay behind.
                    byte[][] datagrams =
                    {
                        Encoding.ASCII.GetBytes("COMMAND_HID_CONNECT"),
                        Enumerable.Repeat(new byte[] { 0xFF, 0x55 }, 32).SelectMany(b => b).ToArray(),
                        Encoding.ASCII.GetBytes("COMMAND_USB_CONNECT"),
                        new byte[] { 0x01, 0x02, 0xFF, 0x55, 0x03, 0x0A },
                        new byte[] { 0x0B, 0x0C }
                    };
                    foreach (byte[] datagram in datagrams)
                    {
                        sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 28801));
                    }

                    List<byte> echo = new List<byte>();
                    IPEndPoint from = null;
                    // The echo may come back split over several datagrams; a Receive past the
                    // 5-second timeout throws and fails the test.
                    while (echo.Count < 6)
                    {
                        echo.AddRange(data.Receive(ref from));
                    }
                    // The 01 02 before the header are dropped, and length byte 3 makes the frame
                    // six bytes, so the last datagram completes it.
                    Assert.Equal(new byte[] { 0xFF, 0x55, 0x03, 0x0A, 0x0B, 0x0C }, echo);
                }
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void PickCommandTakesOnlyWholeCommands()
        {
            List<byte> pool = new List<byte> { 0x01, 0x02, 0xFF, 0x55, 0x02, 0x0A };
            // The two leading bytes are dropped, then 4 bytes are fewer than 2+3, so null comes
            // back and the header stays.
            Assert.Null(Global.PickCommand(ref pool));
            Assert.Equal(new byte[] { 0xFF, 0x55, 0x02, 0x0A }, pool);

            pool.AddRange(new byte[] { 0x0B, 0x0C });
            // Six bytes now cover the five needed, so five go out and 0C stays.
            Assert.Equal(new byte[] { 0xFF, 0x55, 0x02, 0x0A, 0x0B }, Global.PickCommand(ref pool));
            Assert.Equal(new byte[] { 0x0C }, pool);
        }
    }
}
