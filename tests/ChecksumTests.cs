using System.IO;
using System.Text;
using Advanced.Checksum;
using Xunit;

namespace Advanced.Communication.Tests
{
    public class ChecksumTests
    {
        private static MemoryStream CheckInput()
        {
            // This is the standard CRC check string. CRC-16/ARC gives 0xBB3D for it and
            // CRC-16/CCITT-FALSE gives 0x29B1.
            return new MemoryStream(Encoding.ASCII.GetBytes("123456789"));
        }

        [Fact]
        public void DataCrc_IsCrc16Arc()
        {
            Crc crc = new Crc(new DataCrc(CheckInput()));

            Assert.Equal(0xBB, crc.High);
            Assert.Equal(0x3D, crc.Low);
        }

        [Fact]
        public void CCITTCrc_IsCrc16CcittFalse()
        {
            Crc crc = new Crc(new CCITTCrc(CheckInput()));

            Assert.Equal(0x29, crc.High);
            Assert.Equal(0xB1, crc.Low);
        }
    }
}
