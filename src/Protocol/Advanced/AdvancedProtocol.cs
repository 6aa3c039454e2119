/*
 * Holds no state or behaviour; its constructor does nothing.
 */
namespace Advanced.Communication.Protocol.Advanced
{
    class AdvancedProtocol
    {
        public AdvancedProtocol()
        {
        }
    }
}
