/*
 * Holds one received message: a 4096-byte buffer, the bytes copied so far and the length announced
 * by its header.
 */
namespace ValnoLio
{
    public class Message
    {
        public byte[] Buffer = new byte[BufferSize];

        public int Len { get; set; }

        public int MessageLength { get; set; }

        public static int BufferSize = 4096;
    }
}
