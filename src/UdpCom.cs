/*
 * Relays loopback UDP traffic to a serial or HID device. One socket listens on loopback port
 * 28801, and each datagram either switches the device mode or carries payload bytes. Payload bytes
 * collect in a shared pool until a whole command (serial) or a 64-byte report (HID) can be
 * written. HID reports ending in 1 get a device reply sent back to whoever sent the report. The
 * last sender's address is kept so UdpSend can reach that host on any port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ScratchAgent
{
    public class UdpCom
    {
        private enum Mode
        {
            Serial,
            HID
        }

        private UdpClient udp_command;
        private UdpClient udp_data;
        private const int PORT_COMMAND = 28810;
        public const int PORT_DATA = 28820;

        /// <summary>
        /// Stays IPAddress.Any until the first datagram arrives; after that it holds the most
        /// recent sender's address, which UdpSend uses.
        /// </summary>
        private IPAddress remoteAddress = IPAddress.Any;
        /// <summary>
        /// Holds bytes across datagrams, so a command or report may arrive split over several
        /// packets.
        /// </summary>
        private List<byte> udpPool = new List<byte>();
        private Mode mode = Mode.Serial;

        public UdpCom()
        {
            udp_command = new UdpClient(new IPEndPoint(IPAddress.Loopback, 28801));
            // The state object is only checked for null; the callback hands the same instance to
            // every later BeginReceive.
            udp_command.BeginReceive(new AsyncCallback(ReceiveCallback_command), new UdpState());

            udp_data = new UdpClient(new IPEndPoint(IPAddress.Loopback, 28802));
        }

        private class UdpState
        {
            public UdpState() { }
        }

        private void ReceiveCallback_command(IAsyncResult ar)
        {
            UdpState state = ar.AsyncState as UdpState;

            try
            {
                if (state != null)
                {
                    // EndReceive replaces this endpoint with the real sender's, so the port given
                    // here is never used; the HID reply goes to that sender.
                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, PORT_COMMAND);
                    byte[] receiveBytes = udp_command.EndReceive(ar, ref ep);
                    remoteAddress = ep.Address;
                    string str = Encoding.Default.GetString(receiveBytes);

                    // Text that contains "COMMAND_" but matches neither command is dropped, not
                    // pooled.
                    if (str.Contains("COMMAND_"))
                    {
                        if (str == "COMMAND_USB_CONNECT")
                        {
                            mode = Mode.Serial;
                            SerialCom.instance.Connect();
                        }
                        else if (str == "COMMAND_HID_CONNECT")
                        {
                            mode = Mode.HID;
                            HidCom.instance.Connect();
                        }
                    }
                    else
                    {
                        udpPool.AddRange(receiveBytes);
                        if (mode == Mode.Serial)
                        {
                            // The pool is passed by reference; a null result means no command is
                            // ready and nothing is written.
                            byte[] buf = Global.PickCommand(ref udpPool);
                            if (buf != null)
                            {
                                SerialCom.instance.Write(buf);
                            }
                        }
                        else if (mode == Mode.HID)
                        {
                            // HID sends only once 64 bytes are buffered; only those 64 leave the
                            // pool, and the rest stays for the next report.
                            if (udpPool.Count >= 64)
                            {
                                byte[] bytes = udpPool.ToArray();
                                udpPool.RemoveRange(0, 64);

                                byte[] hidwrite = new byte[64];
                                for (int i = 0; i < hidwrite.Length; i++)
                                {
                                    hidwrite[i] = bytes[i];
                                }

                                // Byte 63 is tested after Write, which takes the buffer by
                                // reference. A value of 1 makes the code wait ReadTimeout and then
                                // read one 64-byte reply.
                                if (HidCom.instance.Write(ref hidwrite))
                                {
                                    if (hidwrite[63] == 1)
                                    {
                                        Thread.Sleep(HidCom.instance.ReadTimeout);

                                        byte[] hidread = new byte[64];
                                        if (HidCom.instance.Read(ref hidread))
                                        {
                                            udp_command.Send(hidread, hidread.Length, ep);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // This re-arm sits after the catch so that a failed datagram still leaves the socket
            // listening.
            udp_command.BeginReceive(new AsyncCallback(ReceiveCallback_command), state);
        }

        /// <summary>
        /// isCommand picks the sending socket, and so the source port (28801 or 28802). The target
        /// is the last sender's address with the given port, e.g. PORT_DATA 28820. Errors are
        /// swallowed.
        /// </summary>
        public void UdpSend(byte[] data, int port, bool isCommand)
        {
            try
            {
                IPEndPoint ep = new IPEndPoint(remoteAddress, port);
                if (isCommand)
                {
                    udp_command.Send(data, data.Length, ep);
                }
                else
                {
                    udp_data.Send(data, data.Length, ep);
                }
            }
            catch
            {
            }
        }
    }
}
