using System.Collections.Generic;

namespace ScratchAgent
{
    /// <summary>
    /// What the relay's parts share: the one UdpCom and the board's command frames.
    /// </summary>
    public static class Global
    {
        public static UdpCom udpCom;

        /// <summary>
        /// Takes one whole command (0xFF 0x55, a length byte N, then N bytes) out of the pool,
        /// dropping the bytes before its header; null while it is not all there, and it stays.
        /// </summary>
        public static byte[] PickCommand(ref List<byte> pool)
        {
            int start = 0;
            while (start + 1 < pool.Count && !(pool[start] == 0xFF && pool[start + 1] == 0x55))
            {
                start++;
            }
            pool.RemoveRange(0, start);

            if (pool.Count < 3 || pool.Count < pool[2] + 3)
            {
                return null;
            }

            byte[] command = pool.GetRange(0, pool[2] + 3).ToArray();
            pool.RemoveRange(0, command.Length);
            return command;
        }
    }
}
