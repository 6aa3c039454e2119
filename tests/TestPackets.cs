namespace Advanced.Communication.Tests
{
    /// <summary>
    /// A payload with bytes of 250 and above, the packets that the two protocols make of it, and
    /// what ProcessPacket leaves of each: the payload with its two CRC bytes.
    /// </summary>
    public static class TestPackets
    {
        public static readonly byte[] Payload = { 0x10, 0xFA, 0xFE, 0xFF };

        // SOM, the stuffed payload, DataCrc 0xD124, EOA.
        public static readonly byte[] CommsPacket = { 0xFE, 0x10, 0xFA, 0x00, 0xFA, 0x04, 0xFA, 0x05, 0xD1, 0x24, 0xFF };
        public static readonly byte[] CommsProcessed = { 0x10, 0xFA, 0xFE, 0xFF, 0xD1, 0x24 };

        // SON, the stuffed payload, CCITTCrc 0x95CA, EOQ.
        public static readonly byte[] NetworkPacket = { 0xFB, 0x10, 0xFA, 0x00, 0xFA, 0x04, 0xFA, 0x05, 0x95, 0xCA, 0xFD };
        public static readonly byte[] NetworkProcessed = { 0x10, 0xFA, 0xFE, 0xFF, 0x95, 0xCA };

        public static byte[] Damaged(byte[] packet)
        {
            byte[] damaged = (byte[])packet.Clone();
            damaged[1] ^= 0x01;
            return damaged;
        }
    }
}
