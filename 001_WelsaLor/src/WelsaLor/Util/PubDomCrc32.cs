namespace WelsaLor.Util
{
    /// <summary>
    /// The CRC-32 (IEEE 802.3) the RBA terminal reports for its files, e.g. "1a2b3c4d" once
    /// formatted "x8".
    /// </summary>
    public static class PubDomCrc32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// Continues crc (0 to start) over count bytes of buffer from offset.
        /// </summary>
        public static uint UpdateCrc32(uint crc, byte[] buffer, int offset, int count)
        {
            uint c = crc ^ 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
                c = Table[(c ^ buffer[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
