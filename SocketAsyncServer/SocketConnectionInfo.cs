using System.Net.Sockets;

namespace SocketAsyncServer
{
    /// <summary>
    /// The state of one pending read on a terminal's socket: the buffer the read fills, and the
    /// socket it was posted on.
    /// </summary>
    public class SocketConnectionInfo
    {
        public byte[] Buffer { get; set; }

        public Socket Socket { get; set; }
    }
}
