using System;
using System.Threading;

namespace ScratchAgent
{
    /// <summary>
    /// Starts the relay; the first argument, when given, is the board's serial port.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                SerialCom.instance.PortName = args[0];
            }

            Global.udpCom = new UdpCom();
            Console.WriteLine("ScratchAgent listening on 127.0.0.1:28801, data out from 127.0.0.1:28802");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
