using System.Net;
using System.Net.Sockets;

namespace ValnoLio.Tests
{
    internal static class Loopback
    {
        /// <summary>
        /// A TCP port no one listens on now: the tests' servers take it, as other test runs may share the machine.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
