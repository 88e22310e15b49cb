using System.Net.Sockets;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Reads and writes Simphony (Micros ISL) frames on a connection: SOH header STX body ETX
    /// checksum EOT, one byte per character.
    /// </summary>
    public class SimphonyHelper
    {
        private const byte EOT = 0x04;
        private readonly Socket socket;

        public SimphonyHelper(Socket socket, LogEntry entry)
        {
            this.socket = socket;
        }

        /// <summary>
        /// The next frame, up to and with its EOT; null when the POS closed the connection.
        /// </summary>
        public string Receive()
        {
            var frame = new System.IO.MemoryStream();
            byte[] b = new byte[1];
            while (socket.Receive(b) == 1)
            {
                frame.WriteByte(b[0]);
                if (b[0] == EOT)
                    return StringEx.GetString(frame.ToArray(), (int)frame.Length);
            }
            return null;
        }

        public void Send(string frame)
        {
            socket.Send(StringEx.GetBytes(frame));
        }
    }
}
