using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Advanced.Communication.Gateway;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Message.Network;
using Xunit;

namespace Advanced.Communication.Tests
{
    /// <summary>
    /// Each test disposes its gateway: its three worker threads would keep the test host alive.
    /// </summary>
    public class PanelGatewayTests : IDisposable
    {
        /// <summary>
        /// This differs from the main payload so its frame can be told apart from the first
        /// message's frame.
        /// </summary>
        private static readonly byte[] OtherPayload = { 0x01, 0x02, 0x03 };

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own channel and gateway.
        /// </summary>
        private TestChannel channel = new TestChannel();
        private BlockingCollection<MemoryStream> received = new BlockingCollection<MemoryStream>();
        private PanelGateway gateway;

        public PanelGatewayTests()
        {
            gateway = new PanelGateway(channel, new AdvancedCommsProtocol());
            // Messages are raised away from the test thread. The blocking collection lets the test
            // wait for them with a timeout.
            gateway.OnMessageReceived += delegate (object sender, MemoryStream msg) { received.Add(msg); };
        }

        public void Dispose()
        {
            gateway.Dispose();
        }

        /// <summary>
        /// A separate protocol instance builds the expected bytes, so the gateway's own buffer is
        /// not touched.
        /// </summary>
        private static byte[] CommsPacket(object message)
        {
            MemoryStream packet = new MemoryStream();
            new AdvancedCommsProtocol().CreatePacket(message, ref packet);
            return packet.ToArray();
        }

        private MemoryStream NextReceived(int milliseconds = 2000)
        {
            MemoryStream message;
            // After the timeout TryTake leaves message null, so null means nothing arrived in
            // time.
            received.TryTake(out message, milliseconds);
            return message;
        }

        [Fact]
        public void Message_StaysQueuedWhileChannelIsClosed_ThenGoesFramed()
        {
            gateway.AddOutMessage(new TestMessage(TestPackets.Payload, false, 0));

            // This only shows that nothing goes out within 200 ms while the channel is closed.
            Assert.Null(channel.NextTransmitted(200));

            channel.IsOpen = true;

            Assert.Equal(TestPackets.CommsPacket, channel.NextTransmitted());
        }

        [Fact]
        public void ValidPacket_SplitAfterNoise_IsRaisedOnce_AndDamagedPacketIsNot()
        {
            channel.Receive(TestPackets.Damaged(TestPackets.CommsPacket));
            // Noise and the first four packet bytes arrive together and the rest arrives later, so
            // the packet must be joined across reads.
            channel.Receive(new byte[] { 0x01, 0x02 }.Concat(TestPackets.CommsPacket.Take(4)).ToArray());
            channel.Receive(TestPackets.CommsPacket.Skip(4).ToArray());

            Assert.Equal(TestPackets.CommsProcessed, NextReceived().ToArray());
            // A second empty wait shows that the damaged packet raised nothing.
            Assert.Null(NextReceived(200));
        }

        [Fact]
        public void MessageExpectingResponse_HoldsNextBackUntilValidReply()
        {
            channel.IsOpen = true;
            // A 10000 ms timeout keeps any resend out of this test.
            gateway.AddOutMessage(new TestMessage(TestPackets.Payload, true, 10000));
            gateway.AddOutMessage(new TestMessage(OtherPayload, false, 0));

            Assert.Equal(TestPackets.CommsPacket, channel.NextTransmitted());
            Assert.Null(channel.NextTransmitted(200));

            // A reply that fails its CRC does not count as the answer, so the second message stays
            // held.
            channel.Receive(TestPackets.Damaged(TestPackets.CommsPacket));

            Assert.Null(channel.NextTransmitted(200));

            channel.Receive(TestPackets.CommsPacket);

            Assert.Equal(CommsPacket(new TestMessage(OtherPayload, false, 0)), channel.NextTransmitted());
        }

        [Fact]
        public void ReplyArrivingBeforeTransmitReturns_IsNotTakenForATimeout()
        {
            // The channel answers inside Transmit, before the gateway starts waiting for a reply.
            channel.ReplyDuringTransmit = TestPackets.CommsPacket;
            channel.IsOpen = true;
            gateway.AddOutMessage(new TestMessage(TestPackets.Payload, true, 300));

            Assert.Equal(TestPackets.CommsPacket, channel.NextTransmitted());
            Assert.Equal(TestPackets.CommsProcessed, NextReceived().ToArray());
            // There is no resend within 1000 ms despite the 300 ms timeout, so the early reply was
            // taken as the answer.
            Assert.Null(channel.NextTransmitted(1000));
        }

        [Fact]
        public void UnansweredMessage_IsSentAgainAfterTimeout_ThenConnectionLostAndNextGoes()
        {
            ManualResetEventSlim lost = new ManualResetEventSlim();
            gateway.OnConnectionLost += delegate (object sender) { lost.Set(); };
            channel.IsOpen = true;
            gateway.AddOutMessage(new TestMessage(TestPackets.Payload, true, 300));
            gateway.AddOutMessage(new TestMessage(OtherPayload, false, 0));

            Assert.Equal(TestPackets.CommsPacket, channel.NextTransmitted());
            Stopwatch sinceFirst = Stopwatch.StartNew();

            Assert.Equal(TestPackets.CommsPacket, channel.NextTransmitted());
            // The resend comes only after roughly the 300 ms timeout.
            Assert.True(sinceFirst.ElapsedMilliseconds >= 250);
            // When the resend is also unanswered, the connection is reported lost, and only then
            // does the queued message go.
            Assert.True(lost.Wait(2000));
            Assert.Equal(CommsPacket(new TestMessage(OtherPayload, false, 0)), channel.NextTransmitted());
        }

        [Fact]
        public void MessageNotExpectingResponse_LetsNextGoAtOnce()
        {
            channel.IsOpen = true;
            // Because neither message expects a response, the long timeouts do not hold the second
            // one back.
            gateway.AddOutMessage(new TestMessage(TestPackets.Payload, false, 10000));
            gateway.AddOutMessage(new TestMessage(OtherPayload, false, 10000));

            Assert.Equal(TestPackets.CommsPacket, channel.NextTransmitted());
            Assert.Equal(CommsPacket(new TestMessage(OtherPayload, false, 0)), channel.NextTransmitted(1000));
        }

        [Fact]
        public void DisconnectAndDispose_CloseChannel_AndStopThreads()
        {
            channel.IsOpen = true;

            gateway.Disconnect();

            Assert.False(channel.IsOpen);

            // The threads may finish one more pass after Disconnect.
            Thread.Sleep(100);
            // Reopening shows the stopped threads neither send nor raise anything, even with an
            // open channel.
            channel.IsOpen = true;
            gateway.AddOutMessage(new TestMessage(TestPackets.Payload, false, 0));
            channel.Receive(TestPackets.CommsPacket);

            Assert.Null(channel.NextTransmitted(200));
            Assert.Null(NextReceived(200));

            // The class's Dispose calls this again, so a second call must not throw.
            gateway.Dispose();

            Assert.False(channel.IsOpen);
        }

        [Fact]
        public void NetworkProtocol_SendsSonFramedFrames_AndRaisesNetworkPackets()
        {
            channel.IsOpen = true;
            // The protocol is swapped on a gateway that is already running.
            gateway.Protocol = new AdvancedNetworkProtocol();
            gateway.AddOutMessage(new NetworkFrame(TestPackets.Payload));

            Assert.Equal(TestPackets.NetworkPacket, channel.NextTransmitted());

            channel.Receive(TestPackets.NetworkPacket);

            Assert.Equal(TestPackets.NetworkProcessed, NextReceived().ToArray());
        }
    }
}
