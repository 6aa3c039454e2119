using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Advanced.Communication.Protocol;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Communication.Service;
using Advanced.Message.Network;
using Xunit;

namespace Advanced.Communication.Tests
{
    /// <summary>
    /// CommunicationServiceSimulation on COM3, through CommunicationService as a caller uses it.
    /// The tests of one class never run in parallel, so they can share COM3.
    /// </summary>
    public class CommunicationServiceTests : IDisposable
    {
        private static readonly byte[] ReplyPayload = { 0x01, 0x02, 0x03 };

        private CommunicationService service = new CommunicationService(new CommunicationServiceSimulation());
        private BlockingCollection<MemoryStream> processed = new BlockingCollection<MemoryStream>();
        private ManualResetEventSlim completed = new ManualResetEventSlim();
        private ConnectionEventArgs connection;
        private object processedSender;
        private SerialLine line;

        public CommunicationServiceTests()
        {
            service.OnConnection += delegate (object sender, ConnectionEventArgs e) { connection = e; };
            service.OnCommunicationComplete += delegate () { completed.Set(); };
            service.OnProcessMessage += delegate (object sender, MemoryStream message)
            {
                processedSender = sender;
                processed.Add(message);
            };
        }

        /// <summary>
        /// The service lets go of COM3 before socat ends; socat ends even when Disconnect throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                service.Disconnect();
            }
            finally
            {
                if (line != null) line.Dispose();
            }
        }

        /// <summary>
        /// Connects as a console program does, with no SynchronizationContext: xunit's would count
        /// the service's BackgroundWorker as pending work and hold the test until it ends.
        /// </summary>
        private void ConnectToPanel()
        {
            line = new SerialLine();
            SynchronizationContext.SetSynchronizationContext(null);
            service.Connect();

            Assert.True(connection.Success);
            Assert.True(service.IsCommunicating);
        }

        /// <summary>
        /// Sends message, checks the packet that reaches the panel, answers with a packet that
        /// protocol makes of reply, and gives what OnProcessMessage raised.
        /// </summary>
        private MemoryStream RoundTrip(object message, byte[] packet, IProtocol protocol, object reply)
        {
            service.AddOutMessage(message);

            Assert.Equal(packet, line.ReadPacket(packet[packet.Length - 1]));

            MemoryStream answer = new MemoryStream();
            protocol.CreatePacket(reply, ref answer);
            line.Write(answer);
            MemoryStream received;

            Assert.True(processed.TryTake(out received, 5000));
            Assert.Same(service, processedSender);
            return received;
        }

        [Fact]
        public void Connect_WithNothingAtCom3_ReportsFailure_ThenConnectsOnceThePanelIsThere()
        {
            service.Connect();

            Assert.False(connection.Success);
            Assert.False(service.IsCommunicating);

            ConnectToPanel();
        }

        [Fact]
        public void Disconnect_ClosesLine_AndCompletesOk()
        {
            // A service that never connected has nothing to close.
            new CommunicationService(new CommunicationServiceSimulation()).Dispose();

            ConnectToPanel();
            service.Disconnect();

            Assert.True(completed.Wait(5000));
            Assert.True(service.CommunicationCompletedOk);
            Assert.False(service.IsCommunicating);
        }

        [Fact]
        public void Message_GoesCommsFramed_AndPanelReplyReachesOnProcessMessage()
        {
            ConnectToPanel();

            MemoryStream received = RoundTrip(new TestMessage(TestPackets.Payload, true, 5000), TestPackets.CommsPacket,
                new AdvancedCommsProtocol(), new TestMessage(ReplyPayload, false, 0));

            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0xA1, 0x10 }, received.ToArray());
        }

        [Fact]
        public void SilentPanel_AfterTwoTimeouts_CompletesAsLost()
        {
            ConnectToPanel();
            service.AddOutMessage(new TestMessage(TestPackets.Payload, true, 300));

            Assert.Equal(TestPackets.CommsPacket, line.ReadPacket(0xFF));
            Assert.Equal(TestPackets.CommsPacket, line.ReadPacket(0xFF));
            Assert.True(completed.Wait(5000));
            Assert.Equal(CancelationReason.LOST, service.CancelationReason);
            Assert.False(service.CommunicationCompletedOk);

            // The caller's own Disconnect after the service ended must not throw.
            service.Disconnect();
        }

        [Fact]
        public void ChangeProtocol_SendsAndReceivesNetworkFrames()
        {
            ConnectToPanel();
            service.ChangeProtocol(new AdvancedNetworkProtocol());

            MemoryStream received = RoundTrip(new NetworkFrame(TestPackets.Payload), TestPackets.NetworkPacket,
                new AdvancedNetworkProtocol(), new NetworkFrame(ReplyPayload));

            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0xAD, 0xAD }, received.ToArray());
        }
    }
}
