using System.IO;

namespace Advanced.Message.Network
{
    /// <summary>
    /// The bytes of one frame that AdvancedNetworkProtocol frames.
    /// </summary>
    public class NetworkFrame
    {
        private byte[] frame;

        public NetworkFrame(byte[] frame)
        {
            this.frame = frame;
        }

        public MemoryStream ToMemoryStream()
        {
            return new MemoryStream(frame);
        }
    }
}
