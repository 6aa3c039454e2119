namespace Advanced.Buffer
{
    /// <summary>
    /// A position in a CircularBuffer's ring.
    /// </summary>
    public class CircularBufferIndex
    {
        public ushort Value { get; set; }
    }
}
