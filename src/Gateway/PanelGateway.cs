using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Advanced.Communication.Physical;
using Advanced.Communication.Protocol;

namespace Advanced.Communication.Gateway
{
    /// <summary>
    /// Three worker threads start in the constructor: one sends queued messages, one cuts packets
    /// out of received bytes, one raises OnMessageReceived.
    /// </summary>
    public class PanelGateway
    {
        public int Count { get { return message_count; } }

        public event OnConnectionLostEventHandler OnConnectionLost;
        public event OnMessageReceivedHandler OnMessageReceived;

        // These are the message timeouts, etc.
        const ushort MAX_MESSAGE_TIMEOUT = 3000; 
        /// <summary>
        /// One retry means a reply that needs a response gets two timeout periods before
        /// OnConnectionLost fires.
        /// </summary>
        const ushort MAX_MESSAGE_RETRIES = 1;

        /// <summary>
        /// RECEIVING blocks sending until a reply arrives or the timer fires. RETRYING resends
        /// next_message without taking a new one from the queue.
        /// </summary>
        private enum CommunicationState : int
        {
            IDLE = 0,
            RECEIVING = 1,
            RETRYING = 2
        }

        // Comms locks/lists etc. 
        private object message_out_lock = new object();
        private object message_in_lock = new object();
        private object packet_buffer_lock = new object();

        private ICommunicationChannelSpecification comms_channel;
        private Thread comms_thread;
        private Thread packet_thread;
        private Thread message_thread;
        private Queue<object> message_out_queue;
        private Queue<MemoryStream> message_in_queue;
        private object next_message;

        // All communication state data goes in here.
        private System.Timers.Timer message_timer;
        private CommunicationState comms_state;
        private UInt16 retry_count;

        // The protocol underpinning everything.
        private IProtocol protocol;
        public IProtocol Protocol { get { return protocol; } set { protocol = value; } }

        // How many messages do we have to process.
        private int message_count;

        // The thread is either running are will exit.
        private volatile bool stopping;

        /// <summary>
        /// The timer starts at 3000 ms, but every sent message that expects a reply sets its own
        /// interval from the protocol.
        /// </summary>
        public PanelGateway(ICommunicationChannelSpecification comms_channel, IProtocol protocol)
        {
            message_out_queue = new Queue<object>();
            message_in_queue = new Queue<MemoryStream>();

            message_timer = new System.Timers.Timer();
            message_timer.Interval = MAX_MESSAGE_TIMEOUT;
            message_timer.Elapsed += new System.Timers.ElapsedEventHandler(MessageTimeout);
            comms_state = CommunicationState.IDLE;
            retry_count = 0;

            this.comms_channel = comms_channel;
            this.protocol = protocol;

            // The handler is attached before the threads start, so bytes that arrive early are
            // already passed to the protocol.
            comms_channel.OnRxReceived += CommsChannelOnRxReceived;

            CreateCommsThread();
            CreatePacketThread();
            CreateMessageThread();
        }

        private void CreateCommsThread()
        {
            comms_thread = new Thread(this.ProcessComms);
            comms_thread.Start();
        }

        private void CreatePacketThread()
        {
            packet_thread = new Thread(this.ProcessPackets);
            packet_thread.Start();
        }

        private void CreateMessageThread()
        {
            message_thread = new Thread(ProcessMessages);
            message_thread.Start();
        }

        private void CommsChannelOnRxReceived(object sender, TOnRxReceivedArgs e)
        {
            // The same lock guards Add and the Find/Remove pair, so incoming bytes never change
            // the buffer between finding a packet and removing it.
            lock (packet_buffer_lock)
            {
                // The stream wraps e.Data and is not writable.
                protocol.Add(new MemoryStream(e.Data, false));
            }
        }

        // This just raises events and passes the packets.
        private void ProcessMessages()
        {
            MemoryStream message;

            while (!stopping)
            {
                lock (message_in_lock)
                {
                    if (message_in_queue.Count > 0)
                    {
                        message = message_in_queue.Dequeue();
                        message_count = message_in_queue.Count;
                    }
                    else
                    {
                        message = null;
                    }
                }

                // Handlers run on the message thread, not on the caller's thread.
                if ((message != null) && (OnMessageReceived != null))
                {
                    OnMessageReceived(this, message);
                }

                Thread.Sleep(1);
            }
        }

        // This scans the packet buffer for a whole packet. 
        // When it finds one, it sorts out the messages inside it.
        private void ProcessPackets()
        {
            MemoryStream packet;

            while (!stopping)
            {
                lock (packet_buffer_lock)
                {
                    // A fresh stream on each pass means a packet already queued is never reused.
                    // An empty stream means no whole packet was found.
                    packet = new MemoryStream();

                    protocol.Find(ref packet);
                    // Removes exactly as many bytes as Find copied. Convert.ToUInt16 throws
                    // OverflowException for a packet over 65535 bytes.
                    protocol.Remove(Convert.ToUInt16(packet.Length));
                }

                // Only packets the protocol accepts are queued. Each one stops the timer, clears
                // the retry count and sets the state to IDLE, so the next message can be sent.
                if ((packet.Length > 0) && protocol.ProcessPacket(ref packet))
                {
                    // These state changes happen under message_in_lock, but TransmitNextMessage
                    // reads and writes the same fields under message_out_lock.
                    lock (message_in_lock)
                    {
                        message_in_queue.Enqueue(packet);
                        message_count = message_in_queue.Count;
                        StopMessageTimer();
                        retry_count = 0;
                        comms_state = CommunicationState.IDLE;
                    }
                }

                Thread.Sleep(1);
            }
        }

        // Is it time to send a message?
        private void ProcessComms()
        {
            while (!stopping)
            {
                // Messages stay queued while the channel is closed.
                if (comms_channel.IsOpen)
                {
                    TransmitNextMessage();
                }

                if (!stopping) Thread.Sleep(10);
            }
        }

        #region Communication

        public void AddOutMessage(object message)
        {
            lock (message_out_lock)
            {
                message_out_queue.Enqueue(message);
            }
        }

        // This checks if there's a message to send, has the protocol
        // frame it and then sends it.
        private void TransmitNextMessage()
        {
            // Only IDLE takes a new message from the queue. RETRYING sends the same next_message
            // again.
            if (comms_state != CommunicationState.RECEIVING)
            {
                lock (message_out_lock)
                {
                    if (comms_state == CommunicationState.IDLE)
                    {
                        if (message_out_queue.Count > 0)
                        {
                            next_message = message_out_queue.Dequeue();
                        }
                        else
                        {
                            next_message = null;
                        }
                    }

                    // A message that expects no reply leaves the state IDLE, so the next call
                    // takes the next queued message.
                    if (next_message != null)
                    {
                        MemoryStream framed_packet = new MemoryStream();

                        protocol.CreatePacket(next_message, ref framed_packet);

                        // RECEIVING is set before sending, so a reply processed before Transmit
                        // returns is not overwritten.
                        if (protocol.ExpectResponse(next_message))
                        {
                            comms_state = CommunicationState.RECEIVING;
                            // The interval is in milliseconds and must be above zero.
                            // System.Timers.Timer throws for zero or a negative value.
                            message_timer.Interval = protocol.GetPacketTimeout(next_message);
                            StartMessageTimer();
                        }

                        comms_channel.Transmit(framed_packet.ToArray());
                    }
                }
            }
        }
        #endregion

        #region Connection

        /// <summary>
        /// This runs on a thread-pool thread, under message_in_lock as a reply is processed.
        /// Example: first timeout sets retry_count to 1 and RETRYING; a second timeout resets and
        /// raises OnConnectionLost.
        /// </summary>
        private void MessageTimeout(object source, System.Timers.ElapsedEventArgs e)
        {
            StopMessageTimer();

            lock (message_in_lock)
            {
                // A reply processed after this call was queued has already set IDLE.
                if (comms_state != CommunicationState.RECEIVING)
                {
                    return;
                }

                if (retry_count < MAX_MESSAGE_RETRIES)
                {
                    ++retry_count;
                    comms_state = CommunicationState.RETRYING;
                }
                else
                {
                    ResetConnection();
                }
            }
        }

        private void ResetConnection()
        {
            // After a reset the unanswered message is dropped, because IDLE takes the next one
            // from the queue.
            comms_state = CommunicationState.IDLE;
            retry_count = 0;

            if (OnConnectionLost != null) OnConnectionLost(this);
        }

        private void StartMessageTimer()
        {
            message_timer.Enabled = true;
        }

        private void StopMessageTimer()
        {
            message_timer.Enabled = false;
        }

        #endregion

        #region Tidy Up

        private void RequestStop()
        {
            if (comms_channel != null) comms_channel.CloseConnection();
            // The threads see stopping only at the top of their loops, so each may finish one more
            // pass. They are not joined.
            stopping = true;
        }

        public void Disconnect()
        {
            RequestStop();
        }

        /// <summary>
        /// The timer is stopped here, so no new timeout starts after it.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            StopMessageTimer();

            message_out_queue.Clear();
            message_in_queue.Clear();

            // Clearing the field stops further RequestStop calls from closing the channel. The
            // comms thread, the only one that reads it, has ended first.
            comms_thread.Join();
            if (comms_channel != null) comms_channel.OnRxReceived -= CommsChannelOnRxReceived;
            comms_channel = null;
        }
        #endregion
    }
}
