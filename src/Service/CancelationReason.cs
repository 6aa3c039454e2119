/*
 * Lists why communication stopped, with NONE, zero, meaning no cancellation.
 */
namespace Advanced.Communication.Service
{
    public enum CancelationReason
    {
        NONE = 0x00,
        USER_CANCELLED = 0x01,
        MESSAGE_NOT_RECOGNISED = 0x02,
        INCOMPATIBLE = 0x03,
        FAILED = 0x04,
        LOST = 0x05
    }
}
