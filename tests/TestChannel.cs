using System.Collections.Concurrent;
using System.Threading;
using Advanced.Communication.Physical;

namespace Advanced.Communication.Tests
{
    /// <summary>
    /// A channel of the tests' own: it records what the gateway transmits, and Receive hands the
    /// gateway bytes as if they came down the line.
    /// </summary>
    public class TestChannel : ICommunicationChannelSpecification
    {
        private BlockingCollection<byte[]> transmitted = new BlockingCollection<byte[]>();

        public event OnRxReceivedEventHandler OnRxReceived;

        public bool IsOpen { get; set; }

        /// <summary>
        /// When set, each Transmit hands the gateway this reply and returns 100 ms later, as a
        /// panel that answers while a slow write is still finishing.
        /// </summary>
        public byte[] ReplyDuringTransmit { get; set; }

        public bool OpenConnection()
        {
            IsOpen = true;
            return true;
        }

        public void CloseConnection()
        {
            IsOpen = false;
        }

        public void Transmit(byte[] data)
        {
            transmitted.Add(data);

            if (ReplyDuringTransmit != null)
            {
                Receive(ReplyDuringTransmit);
                Thread.Sleep(100);
            }
        }

        public void Receive(byte[] data)
        {
            OnRxReceived.Invoke(this, new TOnRxReceivedArgs(data));
        }

        /// <summary>
        /// The next packet transmitted, or null when none comes within milliseconds.
        /// </summary>
        public byte[] NextTransmitted(int milliseconds = 2000)
        {
            byte[] data;
            transmitted.TryTake(out data, milliseconds);
            return data;
        }
    }
}
