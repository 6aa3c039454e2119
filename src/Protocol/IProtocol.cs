/*
 * Declares what PanelGateway needs from a protocol: buffering and cutting out incoming packets,
 * framing outgoing messages, and timing replies.
 */
using System.IO;

namespace Advanced.Communication.Protocol
{
    public interface IProtocol
    {
        void Add(MemoryStream buffer);
        bool Find(ref MemoryStream buffer);
        void Remove(ushort length);

        void CreatePacket(object message, ref MemoryStream framed_buffer);
        bool ProcessPacket(ref MemoryStream packet);

        bool ExpectResponse(object packet);
        /// <summary>
        /// PanelGateway uses this result as its reply timer interval, in milliseconds.
        /// </summary>
        int GetPacketTimeout(object packet);
    }
}
