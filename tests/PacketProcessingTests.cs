using System.IO;
using Advanced.Communication.Packet;
using Xunit;

namespace Advanced.Communication.Tests
{
    public class PacketProcessingTests
    {
        private static MemoryStream Unframed(PacketProcessing processing, byte[] packet)
        {
            MemoryStream buffer = new MemoryStream();
            buffer.Write(packet);
            processing.UnFrame(ref buffer);
            processing.UnStuff(ref buffer);
            return buffer;
        }

        [Fact]
        public void Find_TakesCommsFrameFirst_ThenNetworkFrame()
        {
            PacketProcessing processing = new PacketProcessing();
            MemoryStream found = new MemoryStream();
            processing.Add(new MemoryStream(TestPackets.NetworkPacket));
            processing.Add(new MemoryStream(TestPackets.CommsPacket));

            Assert.True(processing.Find(ref found));
            Assert.Equal(TestPackets.CommsPacket, found.ToArray());
            Assert.Equal(PacketProcessing.FrameType.CommsFrame, processing.DataFrameType);

            processing.Remove((ushort)found.Length);
            processing.Add(new MemoryStream(TestPackets.NetworkPacket));
            found = new MemoryStream();

            Assert.True(processing.Find(ref found));
            Assert.Equal(TestPackets.NetworkPacket, found.ToArray());
            Assert.Equal(PacketProcessing.FrameType.NetworkFrame, processing.DataFrameType);

            processing.Remove((ushort)found.Length);

            Assert.False(processing.Find(ref found));
            Assert.Equal(PacketProcessing.FrameType.InvalidFrame, processing.DataFrameType);
        }

        [Fact]
        public void IsValid_ChecksCommsWithDataCrc_AndNetworkWithCCITTCrc_AndRefusesShortPacket()
        {
            PacketProcessing processing = new PacketProcessing();

            Assert.True(processing.IsValid(Unframed(processing, TestPackets.CommsPacket), PacketProcessing.FrameType.CommsFrame));
            Assert.False(processing.IsValid(Unframed(processing, TestPackets.CommsPacket), PacketProcessing.FrameType.NetworkFrame));
            Assert.True(processing.IsValid(Unframed(processing, TestPackets.NetworkPacket), PacketProcessing.FrameType.NetworkFrame));
            Assert.False(processing.IsValid(Unframed(processing, TestPackets.Damaged(TestPackets.NetworkPacket)), PacketProcessing.FrameType.NetworkFrame));
            Assert.False(processing.IsValid(Unframed(processing, new byte[] { 0xFB, 0x01, 0xFD }), PacketProcessing.FrameType.NetworkFrame));
        }

        [Fact]
        public void CreatePacket_EndsQuestionWithEoq_AndAnswerWithEoa()
        {
            PacketProcessing processing = new PacketProcessing();
            MemoryStream answer = new MemoryStream();
            MemoryStream question = new MemoryStream();

            processing.CreatePacket(new MemoryStream(TestPackets.Payload), ref answer, PacketProcessing.MessageType.qa_ANSWER);
            processing.CreatePacket(new MemoryStream(TestPackets.Payload), ref question, PacketProcessing.MessageType.qa_QUESTION);

            byte[] expected = (byte[])TestPackets.CommsPacket.Clone();
            Assert.Equal(expected, answer.ToArray());
            expected[expected.Length - 1] = 0xFD;
            Assert.Equal(expected, question.ToArray());
        }
    }
}
