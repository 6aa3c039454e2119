/*
 * Holds fixed message bytes with a response flag and timeout, each set once in the constructor;
 * ToMemoryStream hands the bytes out as a stream.
 */
using System.IO;
using Advanced.Message;

namespace Advanced.Communication.Tests
{
    /// <summary>
    /// A caller's message, as the library's callers implement IAdvancedMessage.
    /// </summary>
    public class TestMessage : IAdvancedMessage
    {
        private byte[] data;

        public TestMessage(byte[] data, bool expectResponse, int timeout)
        {
            this.data = data;
            ExpectResponse = expectResponse;
            Timeout = timeout;
        }

        public MemoryStream ToMemoryStream()
        {
            // Each call wraps the same array in a new stream, so every read starts at position
            // zero.
            return new MemoryStream(data);
        }

        public bool ExpectResponse { get; }

        public int Timeout { get; }
    }
}
