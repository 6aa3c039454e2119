using System;
using System.IO;
using System.IO.Ports;

namespace Advanced.Communication.Physical
{
    /// <summary>
    /// A channel over a serial port with SerialPort's default settings (9600 baud, 8 data bits, no
    /// parity, one stop bit).
    /// </summary>
    public class SerialCommunicationChannel : ICommunicationChannelSpecification
    {
        private SerialPort serial_port;

        public event OnRxReceivedEventHandler OnRxReceived;

        public bool IsOpen
        {
            get { return serial_port.IsOpen; }
        }

        public SerialCommunicationChannel(string port)
        {
            serial_port = new SerialPort(port);
            // SerialPort raises DataReceived on a secondary thread, so OnRxReceived handlers run
            // there, not on the caller's thread.
            serial_port.DataReceived += new SerialDataReceivedEventHandler(SerialPortDataReceived);
        }

        public bool OpenConnection()
        {
            // A missing port (IOException) or a busy one (UnauthorizedAccessException) is reported
            // only by returning false. Other exceptions from Open still propagate.
            try
            {
                serial_port.Open();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return serial_port.IsOpen;
        }

        /// <summary>
        /// Closing a closed port does nothing.
        /// </summary>
        public void CloseConnection()
        {
            serial_port.Close();
        }

        public void Transmit(byte[] data)
        {
            serial_port.Write(data, 0, data.Length);
        }

        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = new byte[serial_port.BytesToRead];
            int length = serial_port.Read(data, 0, data.Length);

            // Read may return fewer bytes than BytesToRead reported. Trimming keeps only those,
            // and an empty read is still passed on.
            Array.Resize(ref data, length);

            if (OnRxReceived != null)
            {
                OnRxReceived.Invoke(this, new TOnRxReceivedArgs(data));
            }
        }
    }
}
