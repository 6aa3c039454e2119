namespace Advanced.Communication.Physical
{
    public delegate void OnRxReceivedEventHandler(object sender, TOnRxReceivedArgs e);

    /// <summary>
    /// A line to the panel: PanelGateway sends through Transmit while IsOpen, and is handed the
    /// bytes received through OnRxReceived.
    /// </summary>
    public interface ICommunicationChannelSpecification
    {
        event OnRxReceivedEventHandler OnRxReceived;

        bool IsOpen { get; }

        /// <summary>
        /// False when the line can't be opened.
        /// </summary>
        bool OpenConnection();
        void CloseConnection();

        void Transmit(byte[] data);
    }
}
