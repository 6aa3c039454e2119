using System;

namespace Advanced.Communication.Physical
{
    public static class CommunicationRouter
    {
        /// <summary>
        /// The channel is made closed; port names the line, such as "COM3".
        /// </summary>
        public static ICommunicationChannelSpecification GetChannel(string port, TCommsChannel channel)
        {
            switch (channel)
            {
                case TCommsChannel.COMMS_SERIAL:
                    return new SerialCommunicationChannel(port);
                default:
                    throw new NotSupportedException(channel.ToString());
            }
        }
    }
}
