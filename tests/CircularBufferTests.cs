using System.IO;
using Advanced.Buffer;
using Xunit;

namespace Advanced.Communication.Tests
{
    public class CircularBufferTests
    {
        [Fact]
        public void PacketStraddlingEndOfRing_IsFoundCopiedAndRemoved()
        {
            CircularBuffer buffer = new CircularBuffer(8);
            buffer.Add(new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }));
            // Moves the read position to 5, so the next five bytes wrap past the end of the
            // eight-byte ring.
            buffer.Remove(5);

            // Positions 5, 6, 7, then 0 and 1 past the end of the ring.
            buffer.Add(new MemoryStream(new byte[] { 0xFE, 10, 11, 12, 0xFF }));
            MemoryStream packet = new MemoryStream();

            Assert.Equal(5, buffer.Find(0xFE));
            // Results are ring indices, not offsets from the read position. Searching from 5 finds
            // the end marker at index 1.
            Assert.Equal(1, buffer.Find(0xFF, 5));
            Assert.True(buffer.Copy(ref packet, 1));
            Assert.Equal(new byte[] { 0xFE, 10, 11, 12, 0xFF }, packet.ToArray());

            buffer.Remove((ushort)packet.Length);

            // -1 means no start marker is left.
            Assert.Equal(-1, buffer.Find(0xFE));
        }
    }
}
