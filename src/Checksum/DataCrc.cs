using System.IO;

namespace Advanced.Checksum
{
    /// <summary>
    /// CRC-16/ARC over every byte of the stream: polynomial 0x8005 reflected (0xA001), starting at
    /// zero, with no final xor. "123456789" gives 0xBB3D.
    /// </summary>
    public class DataCrc : Crc
    {
        public DataCrc(MemoryStream buffer)
            : base(Calculate(buffer.ToArray()))
        {
        }

        private static ushort Calculate(byte[] data)
        {
            ushort crc = 0;

            foreach (byte b in data)
            {
                crc ^= b;

                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)(((crc & 0x0001) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
                }
            }

            return crc;
        }
    }
}
