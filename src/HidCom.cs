using System;
using System.Linq;
using HidSharp;

namespace ScratchAgent
{
    /// <summary>
    /// The board as a HID device: 64-byte reports, each behind report ID 0.
    /// </summary>
    public class HidCom
    {
        public static HidCom instance = new HidCom();

        /// <summary>
        /// Milliseconds the relay waits after a write before it reads the board's reply.
        /// </summary>
        public int ReadTimeout = 50;

        private HidStream stream;

        public bool Connect()
        {
            HidDevice device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.GetMaxOutputReportLength() == 65);
            return device != null && device.TryOpen(out stream);
        }

        public bool Write(ref byte[] data)
        {
            try
            {
                byte[] report = new byte[65];
                data.CopyTo(report, 1);
                stream.Write(report);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Read(ref byte[] data)
        {
            try
            {
                Array.Copy(stream.Read(), 1, data, 0, 64);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
