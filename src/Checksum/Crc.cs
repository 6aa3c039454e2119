namespace Advanced.Checksum
{
    /// <summary>
    /// A 16-bit check value as its High and Low bytes. DataCrc and CCITTCrc work it out over a
    /// stream; a Crc made from either holds the same two bytes.
    /// </summary>
    public class Crc
    {
        private byte high;
        private byte low;

        public byte High
        {
            get { return high; }
        }

        public byte Low
        {
            get { return low; }
        }

        public Crc(Crc crc)
        {
            high = crc.High;
            low = crc.Low;
        }

        protected Crc(ushort value)
        {
            high = (byte)(value >> 8);
            low = (byte)value;
        }
    }
}
