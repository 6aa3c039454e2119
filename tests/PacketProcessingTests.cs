using System.IO;
using Advanced.Communication.Packet;
using Xunit;

namespace Advanced.Communication.Tests
{
    public class PacketProcessingTests
    {
        /// <summary>
        /// IsValid expects a packet with its frame markers removed and its bytes unstuffed, as
        /// built here.
        /// </summary>
        private static MemoryStream Unframed(PacketProcessing processing, byte[] packet)
        {
            MemoryStream buffer = new MemoryStream();
            buffer.Write(packet);
            processing.UnFrame(ref buffer);
            processing.UnStuff(ref buffer);
            return buffer;
        }

        /// <summary>
        /// Removing the found bytes lets the next Find start at the following frame. DataFrameType
        /// reflects only the latest Find.
        /// </summary>
        private static void AssertFindsAndRemoves(PacketProcessing processing, byte[] packet, PacketProcessing.FrameType frameType)
        {
            MemoryStream found = new MemoryStream();

            Assert.True(processing.Find(ref found));
            Assert.Equal(packet, found.ToArray());
            Assert.Equal(frameType, processing.DataFrameType);

            processing.Remove((ushort)found.Length);
        }

        [Fact]
        public void Find_TakesFramesInTheOrderTheyCame_EachEndingAtItsOwnEndMarker()
        {
            PacketProcessing processing = new PacketProcessing();
            // The copy keeps the shared packet intact for other tests. Only its last byte changes,
            // to 0xFD, the question end marker; Find must still classify it as a comms frame.
            byte[] question = (byte[])TestPackets.CommsPacket.Clone();
            question[question.Length - 1] = 0xFD;
            processing.Add(new MemoryStream(TestPackets.NetworkPacket));
            processing.Add(new MemoryStream(question));
            processing.Add(new MemoryStream(TestPackets.CommsPacket));

            AssertFindsAndRemoves(processing, TestPackets.NetworkPacket, PacketProcessing.FrameType.NetworkFrame);
            AssertFindsAndRemoves(processing, question, PacketProcessing.FrameType.CommsFrame);
            AssertFindsAndRemoves(processing, TestPackets.CommsPacket, PacketProcessing.FrameType.CommsFrame);

            MemoryStream none = new MemoryStream();

            // Once every frame is removed, Find fails and resets the frame type to InvalidFrame.
            Assert.False(processing.Find(ref none));
            Assert.Equal(PacketProcessing.FrameType.InvalidFrame, processing.DataFrameType);
        }

        [Fact]
        public void IsValid_ChecksCommsWithDataCrc_AndNetworkWithCCITTCrc_AndRefusesShortPacket()
        {
            PacketProcessing processing = new PacketProcessing();

            Assert.True(processing.IsValid(Unframed(processing, TestPackets.CommsPacket), PacketProcessing.FrameType.CommsFrame));
            // A good comms packet fails the network check because the two frame types use
            // different CRCs.
            Assert.False(processing.IsValid(Unframed(processing, TestPackets.CommsPacket), PacketProcessing.FrameType.NetworkFrame));
            Assert.True(processing.IsValid(Unframed(processing, TestPackets.NetworkPacket), PacketProcessing.FrameType.NetworkFrame));
            Assert.False(processing.IsValid(Unframed(processing, TestPackets.Damaged(TestPackets.NetworkPacket)), PacketProcessing.FrameType.NetworkFrame));
            // After unframing, only one byte is left, fewer than the two CRC bytes.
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

            // This is a clone, so changing its last byte for the question case leaves the shared
            // packet unchanged.
            byte[] expected = (byte[])TestPackets.CommsPacket.Clone();
            Assert.Equal(expected, answer.ToArray());
            expected[expected.Length - 1] = 0xFD;
            Assert.Equal(expected, question.ToArray());
        }
    }
}
