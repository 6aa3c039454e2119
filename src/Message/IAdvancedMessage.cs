using System.IO;

namespace Advanced.Message
{
    /// <summary>
    /// A message that AdvancedCommsProtocol frames; the library's callers implement it.
    /// </summary>
    public interface IAdvancedMessage
    {
        MemoryStream ToMemoryStream();

        bool ExpectResponse { get; }

        /// <summary>
        /// Milliseconds the gateway waits for the reply.
        /// </summary>
        int Timeout { get; }
    }
}
