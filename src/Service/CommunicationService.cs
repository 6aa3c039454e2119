/*
 * Puts a fixed class in front of an injected ICommunicationService that does the actual work. The
 * constructor subscribes to eight events of that service, and each handler re-raises the matching
 * event here when something is subscribed. Commands and status properties pass straight through,
 * so no state is kept besides the reference to the inner service.
 */
using System;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Communication.Physical;
using Advanced.Types;


using Advanced.Communication.Gateway;
using System.IO;
using Advanced.Data;



namespace Advanced.Communication.Service
{
    /// <summary>
    /// Carries the network id reported with an identity event; the wrapper forwards instances
    /// unchanged.
    /// </summary>
    public class IdentityReceivedEventArgs
    {
        private int network_id;
        public int NetworkId
        {
            get { return network_id; }
            set { network_id = value; }
        }
    }

    /// <summary>
    /// Success tells listeners whether the connection attempt worked; the simulation sets it from
    /// OpenConnection.
    /// </summary>
    public class ConnectionEventArgs
    {
        public bool Success { get; set; }
    }


    public class CommunicationService
    {
        /// <summary>
        /// Set once in the constructor; every member of this class forwards to it.
        /// </summary>
        ICommunicationService communicationService;

        public event DownloadProgressEventHandler OnDownloadProgressChanged;
        public event CommunicationCompleteEventHandler OnCommunicationComplete;
        public event DataUpdateBeginEventHandler OnDataUpdateBegin;
        public event DataUpdateEndEventHandler OnDataUpdateEnd;
        public event IdentityReceivedEventHandler OnIdentityReceived;
        public event ProcessMessageEventHandler OnProcessMessage;

        public event ConnectionEventHandler OnConnection;
        public event NodeChangedEventHandler OnNodeChanged;
        #region Properties

        public bool IsCommunicating
        {
            get { return communicationService.IsCommunicating; }
        }

        public bool CommunicationCompletedOk
        {
            get { return communicationService.CommunicationCompletedOk; }
        }

        public CancelationReason CancelationReason
        {
            get { return communicationService.CancelationReason; }
        }

        #endregion

        /// <summary>
        /// Subscribing here, before any command can run, means events raised during Connect already
        /// reach this object's listeners. Each handler checks for subscribers, so an event raised
        /// with none attached does nothing.
        /// </summary>
        public CommunicationService(ICommunicationService communicationService)
        {
            this.communicationService = communicationService;

            this.communicationService.OnIdentityReceived += new IdentityReceivedEventHandler(communicationService_OnIdentityReceived);
            this.communicationService.OnDownloadProgressChanged += new DownloadProgressEventHandler(communicationService_OnDownloadProgressChanged);
            this.communicationService.OnCommunicationComplete += new CommunicationCompleteEventHandler(communicationService_OnCommunicationComplete);
            this.communicationService.OnDataUpdateBegin += new DataUpdateBeginEventHandler(communicationService_OnDataUpdateBegin);
            this.communicationService.OnDataUpdateEnd += new DataUpdateEndEventHandler(communicationService_OnDataUpdateEnd);
            
            this.communicationService.OnProcessMessage += new ProcessMessageEventHandler(communicationService_OnProcessMessage);
            this.communicationService.OnConnection += new ConnectionEventHandler(communicationService_OnConnection);
            this.communicationService.OnNodeChanged += new NodeChangedEventHandler(communicationService_OnNodeChanged);
            

        }

        /// <summary>
        /// Replaces both sender and args: listeners get this object and a new empty EventArgs.
        /// </summary>
        private void communicationService_OnNodeChanged(object sender, EventArgs e)
        {
            if (OnNodeChanged != null)
            {
                OnNodeChanged.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Forwards the original args, so Success arrives unchanged, with this object as the
        /// sender.
        /// </summary>
        private void communicationService_OnConnection(object sender, ConnectionEventArgs e)
        {
            if (OnConnection != null)
            {
                this.OnConnection.Invoke(this, e);
            }
        }

        /// <summary>
        /// Passes the same MemoryStream on, so listeners share the instance the inner service
        /// raised.
        /// </summary>
        private void communicationService_OnProcessMessage(object sender, MemoryStream message)
        {
            if (OnProcessMessage != null)
            {
                OnProcessMessage.Invoke(this, message);
            }
        }

        private void communicationService_OnDataUpdateEnd(object sender, EventArgs e)   
        {
            if (OnDataUpdateEnd != null)
            {
                OnDataUpdateEnd.Invoke(this, e);
            }
        }

        private void communicationService_OnDataUpdateBegin(object sender, EventArgs e)
        {
            if (OnDataUpdateBegin != null)
            {
                OnDataUpdateBegin.Invoke(this, e);
            }
        }


        /// <summary>
        /// Takes no parameters, like the inner event, so nothing is lost in forwarding.
        /// </summary>
        private void communicationService_OnCommunicationComplete()
        {
            if (OnCommunicationComplete != null)
            {
                OnCommunicationComplete.Invoke();
            }
        }

        private void communicationService_OnDownloadProgressChanged(int percent)
        {
            if (OnDownloadProgressChanged != null)
            {
                OnDownloadProgressChanged.Invoke(percent);
            }
        }

        /// <summary>
        /// Unlike the other forwarders, this one keeps the inner service's sender rather than
        /// substituting this object.
        /// </summary>
        private void communicationService_OnIdentityReceived(object sender, IdentityReceivedEventArgs e)
        {
            if (OnIdentityReceived != null)
            {
                OnIdentityReceived.Invoke(sender, e);
            }
        }

        public void Cancel()
        {
            communicationService.Cancel();
        }

        public void Connect()
        {
            communicationService.Connect();
        }

        public void Disconnect()
        {
            communicationService.Disconnect();
        }

        /// <summary>
        /// Only forwards the call; the event handlers attached in the constructor are left in
        /// place.
        /// </summary>
        public void Dispose()
        {
            communicationService.Dispose();
        }

        /// <summary>
        /// Returns whatever the inner service reports; the simulation throws NotSupportedException
        /// here and in Download.
        /// </summary>
        public bool Upload()
        {
            return communicationService.Upload();
        }

        public bool Download()
        {
            return communicationService.Download();
        }

        public void AddOutMessage(object message)
        {
            communicationService.AddOutMessage(message);
        }

        public void Resume()
        {
            communicationService.Resume();
        }

        /// <summary>
        /// In the simulation, this swaps the protocol of the gateway only once Connect has created
        /// one.
        /// </summary>
        public void ChangeProtocol(Protocol.IProtocol protocol)
        {   
            communicationService.ChangeProtocol(protocol);
        }

    }
}
