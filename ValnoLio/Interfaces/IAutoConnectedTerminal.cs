/*
 * Declares the pooled per-connection terminal the TCP server works with. It holds state flags,
 * identity and address strings, the timestamps the server's timer checks, the socket and optional
 * TLS stream, and delegates through which it reports disconnects, incoming messages, sends and TLS
 * handshake completion back to the server.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using NetsMessageConverter;
using static ValnoLio.TcpServerSocket;

namespace ValnoLio.Interfaces
{
    public interface IAutoConnectedTerminal
    {
        // flags
        bool EnableTls { get; set; }
        bool IsReleased { get; set; }
        bool IsPendingShutdown { get; set; }

        string TerminalId { get; set; }
        /// <summary>
        /// The remote end point with dots and colons removed; the server uses it as the key in both
        /// of its terminal dictionaries.
        /// </summary>
        string IpAndPortNoDots { get; set; }
        string IpAddressStr { get; set; }
        string Port { get; set; }
        
        MessageConverter Converter { get; set; }
        DateTime? ConnectionTimestamp { get; set; }
        DateTime? LastReceiveTimeStamp { get; set; }
        DateTime? StartHandShake { get; set; }
        Socket Socket { get; set; }
        SslStream SslStream { get; set; }
        Message ResponseFromTerminal { get; set; }
        bool IsSslStreamHandshakeDone { get; set; }

        bool SetTerminalId();
        bool InitSslStream(TcpClient acceptedClient, X509Certificate2 serverCertificate);
        void Release();
        void StartReceiving();
        void Init();
        AutoConnectedPosDelegate RemoveSocketConnection { get; set; }
        AutoConnectedPosDelegate HandleMessageFromPos { get; set; }
        StartSendingDelegate StartSendingToPos { get; set; }
        SslHandshakeDone SslHandshakeDoneEvent { get; set; }
    }
}
