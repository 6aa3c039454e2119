using System;

namespace Advanced.Communication.Physical
{
    /// <summary>
    /// Data holds the bytes received, in the order they came.
    /// </summary>
    public class TOnRxReceivedArgs : EventArgs
    {
        private byte[] data;

        public byte[] Data
        {
            get { return data; }
        }

        public TOnRxReceivedArgs(byte[] data)
        {
            this.data = data;
        }
    }
}
