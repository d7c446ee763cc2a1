namespace SocketAsyncServer
{
    /// <summary>
    /// The state of one pending read on a terminal's socket: the buffer the read fills.
    /// </summary>
    public class SocketConnectionInfo
    {
        public byte[] Buffer { get; set; }
    }
}
