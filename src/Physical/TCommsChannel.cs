namespace Advanced.Communication.Physical
{
    /// <summary>
    /// The kinds of line CommunicationRouter gives.
    /// </summary>
    public enum TCommsChannel
    {
        COMMS_SERIAL
    }
}
