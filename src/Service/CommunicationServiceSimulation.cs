/*
 * Runs a session over the serial channel obtained from CommunicationRouter, using
 * AdvancedCommsProtocol through a PanelGateway. Connect builds the gateway, opens the channel and
 * raises OnConnection. On success it starts a background worker, whose loop starts the MessageIn
 * thread and then waits until the session is disconnected or cancelled. Messages received by the
 * gateway are queued under inQueueLock, and the MessageIn thread raises OnProcessMessage for each
 * one, polling every 50 ms. When the worker loop ends, Disconnect tears everything down and
 * OnCommunicationComplete is raised; the connected flag is what stops both loops.
 */
using System;
using System.Collections.Generic;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Communication.Physical;
using System.Runtime.InteropServices;
using System.Threading;
using Advanced.Types;
using Advanced.Communication.Gateway;
using System.IO;
using Advanced.Data;
using Advanced.Communication.Service;


namespace Advanced.Communication.Service
{
    public class CommunicationServiceSimulation : ICommunicationService
    {
        
        private AdBackgroundWorker backgroundWorker;
        private ICommunicationChannelSpecification comms_channel;
        private PanelGateway panelGateway;
        /// <summary>
        /// Made anew by each Connect, since a Thread can be started only once; Simulate starts it,
        /// not Connect.
        /// </summary>
        private Thread messageInThread;
        private Queue<MemoryStream> messageInQueue;
        private Queue<object> messageOutQueue;
        private CancelationReason cancelationReason;

        private enum SimulationAction
        {
            ConnectSimulation,
            DisconnectSimulation,
            Completed,
            SendNetworkMessages,
            ProcessNetworkMessage,
            
        }

        /// <summary>
        /// Guards messageInQueue, which the gateway's receive handler, the MessageIn thread and
        /// Disconnect all touch.
        /// </summary>
        private object inQueueLock;
        private object outQueueLock;


        /// <summary>
        /// The stop signal for both polling loops: Disconnect sets it false, and each loop exits at
        /// its next check.
        /// </summary>
        bool connected;

        #region Events
        public event DownloadProgressEventHandler OnDownloadProgressChanged;

        public event CommunicationCompleteEventHandler OnCommunicationComplete;

        public event DataUpdateBeginEventHandler OnDataUpdateBegin;

        public event DataUpdateEndEventHandler OnDataUpdateEnd;

        public event IdentityReceivedEventHandler OnIdentityReceived;

        public event ProcessMessageEventHandler OnProcessMessage;

        public event ConnectionEventHandler OnConnection;

        public event NodeChangedEventHandler OnNodeChanged;
        #endregion



        #region Properties
        

        public bool IsCommunicating
        {
            get { return connected; }
        }

        /// <summary>
        /// True while no reason is recorded; Connect resets it to NONE, and a lost connection sets
        /// LOST.
        /// </summary>
        public bool CommunicationCompletedOk
        {
            get { return (cancelationReason == CancelationReason.NONE); }
        }

        public CancelationReason CancelationReason
        {
            get { return cancelationReason; }
        }

        #endregion
        


        public CommunicationServiceSimulation()
        {
            // The channel is made at construction; Disconnect sets it to null, and the next Connect
            // makes it again.
            comms_channel = CommunicationRouter.GetChannel("COM3", TCommsChannel.COMMS_SERIAL);
            messageInQueue = new Queue<MemoryStream>();
            messageOutQueue = new Queue<object>();
            inQueueLock = new object();
            outQueueLock = new object();

        }


        public void Cancel()
        {
            throw new NotSupportedException();
        }

        public void Connect()
        {
            if (comms_channel == null) comms_channel = CommunicationRouter.GetChannel("COM3", TCommsChannel.COMMS_SERIAL);
   
            AdvancedCommsProtocol protocol = new AdvancedCommsProtocol();

            #region Setup Panel Gateway
            // Each Connect builds a new protocol and gateway, so a protocol set earlier through
            // ChangeProtocol does not carry over.
            panelGateway = new PanelGateway(comms_channel, protocol);
            panelGateway.OnMessageReceived += new OnMessageReceivedHandler(PanelMessageReceived);
            panelGateway.OnConnectionLost += new OnConnectionLostEventHandler(PanelOnConnectionLost);
            #endregion

            #region Purge Message Queues
            // Drops anything left from an earlier session before the channel opens.
            messageInQueue.Clear();
            messageOutQueue.Clear();
            #endregion

            #region Prepare Message Receive Thread
            messageInThread = new Thread(ProcessInQueue);
            messageInThread.Name = "MessageIn";
            #endregion


            // Reset before opening, so CommunicationCompletedOk reflects this session only.
            cancelationReason = CancelationReason.NONE;
            connected = comms_channel.OpenConnection();

            ConnectionEventArgs e = new ConnectionEventArgs();
            e.Success = connected;

            // Raised on success and on failure alike; listeners read e.Success.
            if (OnConnection != null)
            {
                OnConnection.Invoke(this, e);
            }


            if (connected)
            {
                #region Start Simulation

                backgroundWorker = new AdBackgroundWorker();
                backgroundWorker.Culture = Thread.CurrentThread.CurrentUICulture;

                backgroundWorker.WorkerSupportsCancellation = true;
                backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(StartSimulation);
                backgroundWorker.RunWorkerAsync();
                #endregion
            }
            else
            {
                // A failed open still tears everything down: the gateway just built is disposed,
                // and the channel is closed and set to null.
                Disconnect();
            }
        }

        /// <summary>
        /// Records LOST and asks the worker to stop. The worker's loop sees CancellationPending,
        /// and StartSimulation then disconnects and raises OnCommunicationComplete.
        /// </summary>
        private void PanelOnConnectionLost(object sender)
        {
            cancelationReason = CancelationReason.LOST;
            backgroundWorker.CancelAsync();
        }

        public void Disconnect()
        {
            // No gateway exists before the first Connect.
            if (panelGateway != null)
            {
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method.
                panelGateway.OnMessageReceived -= new OnMessageReceivedHandler(PanelMessageReceived);
                panelGateway.Disconnect();
                panelGateway.Dispose();
            }


            // Under the lock, so the MessageIn thread never takes from a queue being cleared.
            lock (inQueueLock)
            {
                messageInQueue.Clear();
            }
            messageOutQueue.Clear();


            if (comms_channel != null) comms_channel.CloseConnection();
            comms_channel = null;

            

            // Clearing this stops ProcessInQueue and Simulate at their next pass.
            connected = false;
        }

        public void Dispose()
        {
            Disconnect();
        }

        public bool Upload()
        {
            throw new NotSupportedException();
        }

        public bool Download()
        {
            throw new NotSupportedException();
        }

        public void Resume()
        {
            throw new NotSupportedException();
        }

        public void AddOutMessage(object message)
        {
            // Sends straight through the gateway, so Connect must have created one first.
            panelGateway.AddOutMessage(message);
        }

        /// <summary>
        /// Body of the MessageIn thread. Every 50 ms it takes at most one packet under the lock,
        /// then raises OnProcessMessage on this thread outside the lock, so a slow handler does not
        /// hold up enqueuing.
        /// </summary>
        private void ProcessInQueue()
        {
            MemoryStream packet = null;
            while (connected)
            {
                if (messageInQueue.Count > 0)
                {
                    lock (inQueueLock)
                    {
                        // The count may have dropped to zero since it was read outside the lock.
                        messageInQueue.TryDequeue(out packet);
                    }

                    // TryDequeue sets packet to null when the queue is empty, so a packet is never
                    // raised twice.
                    if ((packet != null) && (OnProcessMessage != null))
                    {
                        OnProcessMessage.Invoke(this, packet);
                    }

                }


                Thread.Sleep(50);
            }
        }



        #region Simulation

        /// <summary>
        /// Worker entry point: however Simulate ends, it then disconnects and raises
        /// OnCommunicationComplete on the worker thread.
        /// </summary>
        private void StartSimulation(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            AdBackgroundWorker w = (AdBackgroundWorker)sender;
            Simulate(e.Argument, w);
            Disconnect();
            if (OnCommunicationComplete != null)
            {
                OnCommunicationComplete.Invoke();
            }
        }
         

        /// <summary>
        /// Starts the receive thread, then only waits, checking every 50 ms for a disconnect or a
        /// cancellation request.
        /// </summary>
        private void Simulate(object obj, AdBackgroundWorker worker)
        {
            #region Start the Message In thread
            messageInThread.Start();
            #endregion

            #region Simulation State Machine
            while (connected && (!worker.CancellationPending))
            {
                Thread.Sleep(50);
            }
            #endregion
        }


        /// <summary>
        /// Runs when the gateway delivers a message; it only enqueues, leaving event raising to the
        /// MessageIn thread.
        /// </summary>
        private void PanelMessageReceived(object sender, MemoryStream msg)
        {
            lock (inQueueLock)
            {
                messageInQueue.Enqueue(msg);
            }
        }
        #endregion


        /// <summary>
        /// Changes the protocol of the current gateway; before the first Connect there is no
        /// gateway and nothing happens.
        /// </summary>
        public void ChangeProtocol(Protocol.IProtocol protocol)
        {
            if (panelGateway != null)
            {
                panelGateway.Protocol = protocol;
            }

        }
    }
}
