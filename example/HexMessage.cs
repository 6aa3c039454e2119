using System.IO;
using Advanced.Message;

namespace Advanced.Communication.Example
{
    /// <summary>
    /// The bytes given on the command line, as a message that waits for the panel's reply.
    /// </summary>
    public class HexMessage : IAdvancedMessage
    {
        private byte[] data;

        public HexMessage(byte[] data)
        {
            this.data = data;
        }

        public MemoryStream ToMemoryStream()
        {
            return new MemoryStream(data);
        }

        public bool ExpectResponse
        {
            get { return true; }
        }

        public int Timeout
        {
            get { return 1000; }
        }
    }
}
