using System.IO;
using System.Linq;
using Advanced.Communication.Protocol;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Message.Network;
using Xunit;

namespace Advanced.Communication.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Each row pairs a protocol with its wire packet and its processed output, so both go
        /// through the same cases.
        /// </summary>
        public static TheoryData<IProtocol, byte[], byte[]> Protocols
        {
            get
            {
                return new TheoryData<IProtocol, byte[], byte[]>
                {
                    { new AdvancedCommsProtocol(), TestPackets.CommsPacket, TestPackets.CommsProcessed },
                    { new AdvancedNetworkProtocol(), TestPackets.NetworkPacket, TestPackets.NetworkProcessed }
                };
            }
        }

        [Fact]
        public void AdvancedCommsProtocol_CreatePacket_FramesSomStuffedDataCrcEoa()
        {
            AdvancedCommsProtocol protocol = new AdvancedCommsProtocol();
            MemoryStream fromStream = new MemoryStream();
            MemoryStream fromMessage = new MemoryStream();

            protocol.CreatePacket(new MemoryStream(TestPackets.Payload), ref fromStream);
            // Building from a raw stream and building from a message must give the same bytes.
            protocol.CreatePacket(new TestMessage(TestPackets.Payload, false, 0), ref fromMessage);

            Assert.Equal(TestPackets.CommsPacket, fromStream.ToArray());
            Assert.Equal(TestPackets.CommsPacket, fromMessage.ToArray());
        }

        [Fact]
        public void AdvancedNetworkProtocol_CreatePacket_FramesSonStuffedCCITTCrcEoq()
        {
            AdvancedNetworkProtocol protocol = new AdvancedNetworkProtocol();
            MemoryStream fromStream = new MemoryStream();
            MemoryStream fromFrame = new MemoryStream();

            protocol.CreatePacket(new MemoryStream(TestPackets.Payload), ref fromStream);
            protocol.CreatePacket(new NetworkFrame(TestPackets.Payload), ref fromFrame);

            Assert.Equal(TestPackets.NetworkPacket, fromStream.ToArray());
            Assert.Equal(TestPackets.NetworkPacket, fromFrame.ToArray());
        }

        [Theory]
        [MemberData(nameof(Protocols))]
        public void PacketAfterNoise_IsFoundRemovedAndProcessedToPayloadWithCrc_DamagedOrShortOneIsRefused(IProtocol protocol, byte[] packet, byte[] processed)
        {
            MemoryStream found = new MemoryStream();
            // Two noise bytes come first. Find must skip them and return only the packet.
            protocol.Add(new MemoryStream(new byte[] { 0x01, 0x02 }.Concat(packet).ToArray()));

            Assert.True(protocol.Find(ref found));
            Assert.Equal(packet, found.ToArray());

            protocol.Remove((ushort)found.Length);

            // ProcessPacket replaces the stream's content through the ref, here with the payload
            // and its CRC.
            Assert.True(protocol.ProcessPacket(ref found));
            Assert.Equal(processed, found.ToArray());

            MemoryStream damaged = new MemoryStream();

            // Nothing framed is left once the found packet is removed.
            Assert.False(protocol.Find(ref damaged));

            protocol.Add(new MemoryStream(TestPackets.Damaged(packet)));

            // The damaged packet is still found by its markers. Only processing refuses it.
            Assert.True(protocol.Find(ref damaged));
            Assert.False(protocol.ProcessPacket(ref damaged));

            MemoryStream tooShort = new MemoryStream();
            // This has the first and last byte of a real packet around a single byte, too short to
            // carry a CRC.
            tooShort.Write(new byte[] { packet[0], 0x01, packet[packet.Length - 1] });

            Assert.False(protocol.ProcessPacket(ref tooShort));
        }
    }
}

