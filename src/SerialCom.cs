using System;
using System.IO.Ports;

namespace ScratchAgent
{
    /// <summary>
    /// The board on its serial port; what the board sends goes back over UDP on PORT_DATA.
    /// </summary>
    public class SerialCom
    {
        public static SerialCom instance = new SerialCom();

        /// <summary>
        /// The port's name; null takes the first name the system gives.
        /// </summary>
        public string PortName;

        private SerialPort port;

        public bool Connect()
        {
            try
            {
                port?.Close();
                port = new SerialPort(PortName ?? SerialPort.GetPortNames()[0], 115200);
                port.DataReceived += DataReceived;
                port.Open();
                return port.IsOpen;
            }
            catch
            {
                return false;
            }
        }

        public void Write(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort from = (SerialPort)sender;
            byte[] bytes = new byte[from.BytesToRead];
            Array.Resize(ref bytes, from.Read(bytes, 0, bytes.Length));
            Global.udpCom.UdpSend(bytes, UdpCom.PORT_DATA, false);
        }
    }
}
