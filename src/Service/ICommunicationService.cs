/*
 * Defines a communication service that callers drive with Connect, Upload, Download, Resume,
 * Cancel and Disconnect, and follow through events for progress, completion, data updates,
 * identity, messages, connection and node changes.
 */
using Advanced.Communication.Gateway;
using Advanced.Communication.Protocol;

namespace Advanced.Communication.Service
{
    public delegate void CommunicationCompleteEventHandler();

    public interface ICommunicationService
    {
        event DownloadProgressEventHandler OnDownloadProgressChanged;
        event CommunicationCompleteEventHandler OnCommunicationComplete;

        event Data.DataUpdateBeginEventHandler OnDataUpdateBegin;
        event Data.DataUpdateEndEventHandler OnDataUpdateEnd;

        event IdentityReceivedEventHandler OnIdentityReceived;

        event ProcessMessageEventHandler OnProcessMessage;

        event ConnectionEventHandler OnConnection;

        event NodeChangedEventHandler OnNodeChanged;

        bool IsCommunicating { get; }

        bool CommunicationCompletedOk { get; }

        CancelationReason CancelationReason { get; }

        void Cancel();
        void Connect();
        void Disconnect();
        void Dispose();

        bool Upload();
        bool Download();
        void Resume();

        /// <summary>
        /// Takes an untyped message, as PanelGateway.AddOutMessage does, leaving its framing to the
        /// protocol.
        /// </summary>
        void AddOutMessage(object message);

        /// <summary>
        /// Takes an IProtocol, the same interface PanelGateway uses to frame and parse packets.
        /// </summary>
        void ChangeProtocol(IProtocol protocol);
    }
}
