using System.IO;

namespace Advanced.Buffer
{
    /// <summary>
    /// A ring of bytes: Add writes at the head and Tail is the oldest byte. One slot stays free,
    /// so Tail on the head means the ring is empty; setting Tail drops the bytes ahead of it.
    /// </summary>
    public class CircularBuffer
    {
        private byte[] ring;
        private ushort head;
        private CircularBufferIndex tail;

        public CircularBufferIndex Tail
        {
            get { return tail; }
        }

        #region Constructor

        public CircularBuffer(ushort length)
        {
            ring = new byte[length];
            head = 0;
            tail = new CircularBufferIndex();
        }

        #endregion

        private ushort Next(int index, int count = 1)
        {
            return (ushort)((index + count) % ring.Length);
        }

        /// <summary>
        /// When the ring is full the oldest byte makes room for the new one.
        /// </summary>
        public void Add(MemoryStream buffer)
        {
            foreach (byte b in buffer.ToArray())
            {
                ring[head] = b;
                head = Next(head);

                if (head == tail.Value)
                {
                    tail.Value = Next(tail.Value);
                }
            }
        }

        public void Remove(ushort length)
        {
            tail.Value = Next(tail.Value, length);
        }

        public int Find(byte value)
        {
            return Find(value, tail.Value);
        }

        /// <summary>
        /// Searches from start up to the newest byte and gives the ring position, or -1.
        /// </summary>
        public int Find(byte value, ushort start)
        {
            return FindEither(value, value, start);
        }

        /// <summary>
        /// As Find, for whichever of value and other_value comes first.
        /// </summary>
        public int FindEither(byte value, byte other_value, ushort start)
        {
            for (ushort i = start; i != head; i = Next(i))
            {
                if ((ring[i] == value) || (ring[i] == other_value))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Writes the bytes from Tail through stop, inclusive; false when stop holds no byte.
        /// </summary>
        public bool Copy(ref MemoryStream buffer, ushort stop)
        {
            int length = (stop - tail.Value + ring.Length) % ring.Length + 1;

            if (length > (head - tail.Value + ring.Length) % ring.Length)
            {
                return false;
            }

            for (ushort i = tail.Value; length > 0; i = Next(i), length--)
            {
                buffer.WriteByte(ring[i]);
            }

            return true;
        }
    }
}
