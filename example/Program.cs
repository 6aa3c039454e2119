using System;
using System.IO;
using System.Threading;
using Advanced.Communication.Service;

namespace Advanced.Communication.Example
{
    /// <summary>
    /// Sends each argument, hex bytes such as 010203, to the panel on COM3 and prints its replies.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            CommunicationService service = new CommunicationService(new CommunicationServiceSimulation());
            // With no arguments the count starts at zero and is already set, so the wait below
            // returns at once.
            CountdownEvent replies = new CountdownEvent(args.Length);
            ManualResetEvent completed = new ManualResetEvent(false);
            bool connected = false;

            service.OnConnection += delegate (object sender, ConnectionEventArgs e)
            {
                connected = e.Success;
                Console.WriteLine(e.Success ? "Connected to COM3" : "Connection to COM3 failed");
            };
            service.OnProcessMessage += delegate (object sender, MemoryStream message)
            {
                Console.WriteLine("Received " + Convert.ToHexString(message.ToArray()));
                replies.Signal();
            };
            service.OnCommunicationComplete += delegate ()
            {
                Console.WriteLine("Completed: CommunicationCompletedOk " + service.CommunicationCompletedOk + ", CancelationReason " + service.CancelationReason);
                completed.Set();
            };

            service.Connect();

            // This relies on OnConnection having been raised by the time Connect returns.
            // Otherwise connected stays false and the program exits with 1.
            if (!connected)
            {
                return 1;
            }

            foreach (string arg in args)
            {
                // Convert.FromHexString throws FormatException for an odd length or a non-hex
                // character.
                service.AddOutMessage(new HexMessage(Convert.FromHexString(arg)));
            }

            // A panel that stops answering ends the session itself, as LOST.
            WaitHandle.WaitAny(new WaitHandle[] { replies.WaitHandle, completed });

            service.Disconnect();
            // Waits for the completion line. If the session already ended as LOST, the event is
            // already set and this returns at once.
            completed.WaitOne();

            return 0;
        }
    }
}
