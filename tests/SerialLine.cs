using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Advanced.Communication.Tests
{
    /// <summary>
    /// A serial line that socat makes in the working folder: the service opens one end as COM3,
    /// and the test plays the panel on the other end, PANEL.
    /// </summary>
    public class SerialLine : IDisposable
    {
        private Process socat;
        private SerialPort panel;

        public SerialLine()
        {
            socat = Process.Start("socat", "pty,raw,echo=0,link=COM3 pty,raw,echo=0,link=PANEL");

            Stopwatch waited = Stopwatch.StartNew();
            while (!(File.Exists("COM3") && File.Exists("PANEL")) && (waited.ElapsedMilliseconds < 5000))
            {
                Thread.Sleep(10);
            }

            panel = new SerialPort("PANEL");
            panel.ReadTimeout = 5000;
            panel.Open();
        }

        /// <summary>
        /// Reads what the service sent, up to and including the end marker.
        /// </summary>
        public byte[] ReadPacket(byte end)
        {
            List<byte> packet = new List<byte>();
            do
            {
                packet.Add((byte)panel.ReadByte());
            }
            while (packet[packet.Count - 1] != end);

            return packet.ToArray();
        }

        public void Write(MemoryStream packet)
        {
            panel.Write(packet.ToArray(), 0, (int)packet.Length);
        }

        public void Dispose()
        {
            panel.Close();
            socat.Kill();
            socat.WaitForExit();
            File.Delete("COM3");
            File.Delete("PANEL");
        }
    }
}
