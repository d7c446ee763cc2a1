/*
 * Wraps one accepted terminal connection, optionally over TLS, and turns received bytes into
 * length-prefixed messages. Once Socket and, for TLS, InitSslStream are set, StartReceiving posts
 * an asynchronous read. ReceiveCallBack ends that read and passes the bytes to ProcessReceived,
 * which reads a two-byte header and then copies the body into ResponseFromTerminal. It then raises
 * HandleMessageFromPos and posts the next read. Failures go through Disconnect, which only clears
 * timestamps and hands the object to the RemoveSocketConnection delegate. Release closes the
 * stream and socket, and Init wipes the state so the object can be pooled and reused.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using ValnoLio.Interfaces;
using BBS.BAXI;
using NetsMessageConverter;
using SocketAsyncServer;

namespace ValnoLio
{
    /// <summary>
    /// Represents a TCP socket connection on server side.
    /// </summary>
    public class AutoTerminal : IAutoConnectedTerminal
    {
        /// <summary>
        /// Each read gets a buffer of this size, and ReadHeader wraps exactly this many bytes in a
        /// MemoryStream. Any buffer passed to ReadHeader must therefore be at least this long.
        /// </summary>
        private const int BufferSize = 4096;
        private Socket _socket;
        private MessageConverter _converter;

        public bool EnableTls { get; set; }

        public bool IsReleased { get; set; }
        public bool IsPendingShutdown { get; set; }
        public string TerminalId { get; set; }
        public string IpAndPortNoDots { get; set; }
        public string IpAddressStr { get; set; }
        public string Port { get; set; }

        /// <summary>
        /// Each assignment subscribes the BaxiCore singleton's send and is-open delegates to the
        /// converter's control object. Outgoing messages and open checks from that control then run
        /// through BaxiCore.SendMessageToTerminalDelegate and IsOpenDelegate. Assigning null throws
        /// when the subscription is attempted, and assigning again adds another subscription.
        /// </summary>
        public MessageConverter Converter
        {
            get { return _converter; }
            set
            {
                _converter = value;
                _converter.BaxiCtrl.OnCoreSendMessageToTerminal += BaxiCore.Instance.SendMessageToTerminalDelegate;
                _converter.BaxiCtrl.OnCoreIsOpenDelegate += BaxiCore.Instance.IsOpenDelegate;
            }
        }

        public TcpServerSocket.AutoConnectedPosDelegate RemoveSocketConnection { get; set; }
        public TcpServerSocket.AutoConnectedPosDelegate HandleMessageFromPos { get; set; }
        public TcpServerSocket.StartSendingDelegate StartSendingToPos { get; set; }

        public DateTime? ConnectionTimestamp { get; set; }
        public DateTime? LastReceiveTimeStamp { get; set; }
        public DateTime? StartHandShake { get; set; }
        public TcpServerSocket.SslHandshakeDone SslHandshakeDoneEvent { get; set; }

        public Socket Socket
        {
            get
            {
                return _socket;
            }
            set
            {
                _socket = value;
                if (_socket != null)
                {
                    var ep = (System.Net.IPEndPoint)_socket.RemoteEndPoint;
                    IpAddressStr = ep.Address.ToString().Replace(".", "-");
                    IpAndPortNoDots = _socket.RemoteEndPoint.ToString().Replace(".", "").Replace(":", "");
                    Port = ep.Port.ToString();
                }
            }
        }

        public SslStream SslStream { get; set; }
        public Message ResponseFromTerminal { get; set; }
        public bool IsSslStreamHandshakeDone { get; set; }

        // Resets all fields to their default values, so the object can be re-used
        public void Init()
        {
            IsReleased = true;
            IsPendingShutdown = false;
            TerminalId = String.Empty;
            IpAndPortNoDots = String.Empty;
            IpAddressStr = String.Empty;
            Port = String.Empty;
            ConnectionTimestamp = null;
            LastReceiveTimeStamp = null;
            StartHandShake = null;
            // A fresh Message gives each reuse its own buffer, so no bytes from the previous
            // connection survive.
            ResponseFromTerminal = new Message();
            IsSslStreamHandshakeDone = false;

            _socket = null;
            SslStream = null;

            // The converter itself is kept across reuse; only its terminal id is cleared and its
            // control object released.
            if (_converter != null)
            {
                _converter.TerminalID = string.Empty;
                if (_converter.BaxiCtrl != null)
                {
                    _converter.BaxiCtrl.Release();
                }
            }
        }

        /// <summary>
        /// Buffer[0] holds the message type byte, so the TLD search runs over the remaining Len - 1
        /// bytes. For example, Len 10 copies Buffer[1..9]. Len must be at least 1, because with Len
        /// 0 the array size becomes -1 and the allocation throws. Returns false and leaves
        /// TerminalId unchanged when the terminal-id tag is absent.
        /// </summary>
        public bool SetTerminalId()
        {
            var messageWithoutRETKODE = new byte[ResponseFromTerminal.Len - 1];
            Array.Copy(ResponseFromTerminal.Buffer, 1, messageWithoutRETKODE, 0, ResponseFromTerminal.Len - 1);
            byte[] tldValue;

            if (TLDParser.GetTLDTag(TLDParser.TLD_TAG_TERMINAL_ID, messageWithoutRETKODE, out tldValue))
            {
                TerminalId = new string(Conversions.ByteArr2CharArr(tldValue, tldValue.Length));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the process-wide ServicePointManager protocol to TLS 1.2, which also affects other
        /// ServicePointManager-based connections in the process. It then wraps the client's network
        /// stream, letting SslStream own and close it. It starts a server handshake that requires a
        /// client certificate, allows only TLS 1.2 and skips revocation checks. Returning true only
        /// means the handshake has started; AuthenticateAsServerCallback finishes it. A synchronous
        /// failure disconnects and returns false.
        /// </summary>
        public bool InitSslStream(TcpClient acceptedClient, X509Certificate2 serverCertificate)
        {
            Log.Logger.Msg("AutoTerminal.InitSslStream", "Initializing SslStream");

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                SslStream = new SslStream(
                    acceptedClient.GetStream(),
                    false,
                    ValidateClientCertificate,
                    null);

                SslStream.BeginAuthenticateAsServer(serverCertificate,
                    true,
                    SslProtocols.Tls12,
                    false,
                    AuthenticateAsServerCallback,
                    SslStream
                    );

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SslStream is failed to be initialized with exception: " + ex);
                Log.Logger.Warn("AutoTerminal.InitSslStream", "SslStream is failed to be initialized with exception: " + ex);
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Closes the TLS stream first and then shuts down and closes the socket. Errors from
        /// either step are logged and swallowed, so the socket is still closed after a stream
        /// error. The fields are not cleared here; Init does that when the object is reused.
        /// </summary>
        public void Release()
        {
            IsReleased = true;
            IsPendingShutdown = true;

            if (SslStream != null)
            {
                try
                {
                    SslStream.Close();
                    SslStream.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    Console.WriteLine("****SOCKET INFO - ERROR Disconnect****" + TerminalId);
                    Log.Logger.Warn("ValnoLio - Release", String.Format("****SOCKET INFO - ERROR Disconnect**** {0}\n{1}\n{2}", TerminalId, ex.Message, ex.StackTrace));
                }
                Console.WriteLine(@"<TcpServerIO.SocketClose msg=""Socket.Close"" />" + TerminalId);
                Log.Logger.Warn("AutoTerminal.Release", @"<TcpServerIO.SocketClose msg=""Socket.Close"" />" + TerminalId);
            }
            if (_socket != null)
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                    _socket.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    Console.WriteLine("****SOCKET INFO - ERROR Disconnect****" + TerminalId);
                    Log.Logger.Warn("AutoTerminal.Release", String.Format("****SOCKET INFO - ERROR Disconnect**** {0}\n{1}\n{2}", TerminalId, ex.Message, ex.StackTrace));

                }
                Console.WriteLine(@"<TcpServerIO.SocketClose EnableTls msg=""Socket.Close"" />" + TerminalId);
                Log.Logger.Warn("AutoTerminal.Release", @"<TcpServerIO.SocketClose EnableTls msg=""Socket.Close"" />" + TerminalId);
            }
        }

        /// <summary>
        /// Every read gets a new buffer and records the socket it was posted on, which lets
        /// ReceiveCallBack ignore reads that belong to an earlier connection of this reused object.
        /// The read goes through SslStream only after the handshake has completed; otherwise the
        /// raw socket is read. If neither is available, nothing is posted.
        /// </summary>
        public void StartReceiving()
        {
            try
            {
                var socketInfo = new SocketConnectionInfo { Buffer = new byte[BufferSize], Socket = _socket };
                if (EnableTls && SslStream != null && IsSslStreamHandshakeDone)
                {
                    if (SslStream != null) SslStream.BeginRead(socketInfo.Buffer, 0, socketInfo.Buffer.Length, ReceiveCallBack, socketInfo);
                }
                else
                {
                    if (_socket != null) _socket.BeginReceive(socketInfo.Buffer, 0, socketInfo.Buffer.Length, SocketFlags.None, ReceiveCallBack, socketInfo);
                }
            }
            catch (SocketException ex)
            {
                if (PropertyHandlers.Setting.watchProgramFlow == 1)
                {
                    Console.WriteLine("SocketException occured while receiving message from terminal: {0}", ex.Message);
                }
                Log.Logger.Msg("AutoTerminal.StartReceiving", "SocketException while receiving message from terminal");
                Disconnect();
            }
        }

        /// <summary>
        /// Does not close anything itself. The owner, reached through RemoveSocketConnection,
        /// decides what happens to the connection.
        /// </summary>
        private void Disconnect()
        {
            StartHandShake = null;
            LastReceiveTimeStamp = null;

            if (RemoveSocketConnection != null)
            {
                RemoveSocketConnection(this);
            }
        }

        /// <summary>
        /// Completes the handshake started in InitSslStream. The handshake flag must be set before
        /// StartReceiving, because StartReceiving reads through SslStream only when the flag is
        /// true. SslHandshakeDoneEvent is raised after the first read has been posted. A null
        /// reference or a disposed stream, for example after Release, is only logged. Any other
        /// failure, such as a rejected client certificate, disconnects.
        /// </summary>
        private void AuthenticateAsServerCallback(IAsyncResult ar)
        {
            if (ar == null)
            {
                Log.Logger.Msg("AutoTerminal.AuthenticateAsServerCallback", "Callback function called with null parameter!");
                return;
            }

            try
            {
                SslStream.EndAuthenticateAsServer(ar);
                DisplaySecurityLevel(SslStream);
                DisplaySecurityServices(SslStream);
                DisplayCertificateInformation(SslStream);
                DisplayStreamProperties(SslStream);

                IsSslStreamHandshakeDone = true;
                StartReceiving();
                if (SslHandshakeDoneEvent != null)
                {
                    SslHandshakeDoneEvent(this);
                }
            }
            catch (NullReferenceException)
            {
                Console.WriteLine("Nullpointer parameter in AuthenticateAsServerCallback");
                Log.Logger.Msg("AutoTerminal.AuthenticateAsServerCallback", "Nullpointer parameter in AuthenticateAsServerCallback");
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Disposed SslStream in AuthenticateAsServerCallback");
                Log.Logger.Msg("AutoTerminal.AuthenticateAsServerCallback", "Disposed SslStream in AuthenticateAsServerCallback");
            }
            catch (Exception ex)
            {
                Console.WriteLine("SslStream is failed to be initialized with exception: " + ex);
                Log.Logger.Msg("AutoTerminal.AuthenticateAsServerCallback", "SslStream is failed to be initialized with exception: " + ex);
                Log.Logger.Warn("AutoTerminal.AuthenticateAsServerCallback", ex.StackTrace);
                Disconnect();
            }
        }

        /// <summary>
        /// Accepts the client certificate only when there are no policy errors at all; any name,
        /// chain or missing-certificate error fails the handshake.
        /// </summary>
        private bool ValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Console.WriteLine("Certificate no error.");
                Log.Logger.Msg("AutoTerminal.ValidateClientCertificate", "Certificate no error.");
                return true;
            }

            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            Log.Logger.Msg("AutoTerminal.ValidateClientCertificate", "Certificate error: {0}");
            return false;
        }

        /// <summary>
        /// This and the three Display methods that follow only write handshake details to the
        /// console, and AuthenticateAsServerCallback calls all of them once per successful
        /// handshake.
        /// </summary>
        private void DisplaySecurityLevel(SslStream stream)
        {
            Console.WriteLine(@"Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
            // Mono's TLS gives no hash strength, nor the revocation setting below: reading them throws.
            Console.WriteLine(@"Hash: {0} strength {1}", stream.HashAlgorithm, Miscellaneous.Misc.IsRunningLinux() ? 0 : stream.HashStrength);
            Console.WriteLine(@"Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
            Console.WriteLine(@"Protocol: {0}", stream.SslProtocol);
        }

        private void DisplaySecurityServices(SslStream stream)
        {
            Console.WriteLine(@"Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer);
            Console.WriteLine(@"IsSigned: {0}", stream.IsSigned);
            Console.WriteLine(@"Is Encrypted: {0}", stream.IsEncrypted);
        }

        private void DisplayStreamProperties(SslStream stream)
        {
            Console.WriteLine(@"Can read: {0}, write {1}", stream.CanRead, stream.CanWrite);
            Console.WriteLine(@"Can timeout: {0}", stream.CanTimeout);
        }

        private void DisplayCertificateInformation(SslStream stream)
        {
            Console.WriteLine(@"Certificate revocation list checked: {0}", !Miscellaneous.Misc.IsRunningLinux() && stream.CheckCertRevocationStatus);

            X509Certificate localCertificate = stream.LocalCertificate;
            if (stream.LocalCertificate != null)
            {
                Console.WriteLine(@"Local cert was issued to {0} and is valid from {1} until {2}.",
                    localCertificate.Subject,
                    localCertificate.GetEffectiveDateString(),
                    localCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine(@"Local certificate is null.");
            }

            X509Certificate remoteCertificate = stream.RemoteCertificate;
            if (remoteCertificate != null)
            {
                Console.WriteLine(@"Remote cert was issued to {0} and is valid from {1} until {2}.",
                    remoteCertificate.Subject,
                    remoteCertificate.GetEffectiveDateString(),
                    remoteCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine(@"Remote certificate is null.");
            }
        }

        private void ReceiveCallBack(IAsyncResult ar)
        {
            var socketInfo = (SocketConnectionInfo)ar.AsyncState;
            try
            {
                // When the socket is gone, not connected or not the one the read was posted on (that
                // connection was dropped and this terminal went back to the pool), the callback
                // does nothing and no new read is posted.
                if (_socket != null && _socket == socketInfo.Socket && _socket.Connected)
                {
                    var receivedLen = 0;

                    if (EnableTls && SslStream != null)
                    {
                        receivedLen = SslStream.EndRead(ar);
                    }
                    else
                    {
                        receivedLen = _socket.EndReceive(ar);
                    }

                    Console.WriteLine("****SOCKET INFO - START ReadHeader() and Receive()****" + TerminalId);

                    // A read of 0 bytes, which means the peer closed the connection, or of a
                    // single byte ends the connection. Only reads of 2 or more bytes, enough for
                    // the length header, are processed.
                    if (receivedLen > 1)
                    {
                        LastReceiveTimeStamp = DateTime.Now;
                        ProcessReceived(socketInfo.Buffer, receivedLen);
                        // The next read is posted only after processing has finished, so reads for
                        // one terminal never overlap and HandleMessageFromPos runs before more
                        // data is taken.
                        StartReceiving();
                    }
                    else if (_socket == socketInfo.Socket)
                    {
                        Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // Disconnects only when the failing read belongs to the current socket, so a late
                // callback from a previous connection cannot remove this object after it has been
                // reused.
                if (_socket == socketInfo.Socket)
                {
                    Disconnect();
                }
                Console.WriteLine("****SOCKET INFO - ERROR SocketError****" + TerminalId);
                Log.Logger.Warn("AutoTerminal.ReceiveCallBack", "****SOCKET INFO - ERROR SocketError****" + TerminalId);
                Log.Logger.Warn("AutoTerminal.ReceiveCallBack", e.Message);
                Log.Logger.Warn("AutoTerminal.ReceiveCallBack", e.StackTrace);
            }
        }

        /// <summary>
        /// Runs a two-state loop over a single read buffer: first the header, then the body, and at
        /// most one message per read. Bytes past 2 + MessageLength are ignored. A message must
        /// arrive whole in one read. A shorter read stops processing without raising
        /// HandleMessageFromPos, and the next read is again parsed from its start as a header.
        /// </summary>
        private void ProcessReceived(byte[] receivedBytes, int receivedLength)
        {
            var switchPosition = "ReadHeader";

            var processReceivedContinue = true;
            try
            {
                while (processReceivedContinue)
                {
                    switch (switchPosition)
                    {
                        case "ReadHeader":
                            if (ReadHeader(receivedBytes, receivedLength))
                            {
                                // A header announcing length 0 is answered with an empty payload
                                // through StartSendingToPos, and no body is read.
                                if (ResponseFromTerminal.MessageLength > 0 &&
                                    ResponseFromTerminal.MessageLength <= ResponseFromTerminal.Buffer.Length)
                                {
                                    switchPosition = "ReadBody";
                                }
                                else
                                {
                                    var msg = new byte[0];

                                    if (StartSendingToPos != null)
                                        StartSendingToPos(this, msg);

                                    processReceivedContinue = false;
                                    switchPosition = "ReadHeader";

                                    if (ResponseFromTerminal.MessageLength > ResponseFromTerminal.Buffer.Length)
                                    {
                                        Console.WriteLine("****INFO - ERROR**** " +
                                                          string.Format(
                                                              "Message length exceeds buffer .Message received from client: {0}",
                                                              TerminalId));
                                        Log.Logger.Warn("AutoTeminal.ProcessReceived", "****INFO - ERROR****  " +
                                                                                       string.Format(
                                                                                           "Message length exceeds buffer .Message received from client: {0}",
                                                                                           TerminalId));
                                    }
                                }
                            }
                            else
                            {
                                processReceivedContinue = false;
                            }
                            break;

                        case "ReadBody":
                            if (ReadBody(receivedBytes, receivedLength))
                            {
                                switchPosition = "ReadHeader";
                                // The handler runs synchronously on the I/O callback thread, while
                                // ResponseFromTerminal still holds this message.
                                if (HandleMessageFromPos != null)
                                    HandleMessageFromPos(this);
                                processReceivedContinue = false;
                            }
                            else
                            {
                                processReceivedContinue = false;
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // Disconnects only when the socket is gone or no longer connected. Otherwise the
                // error is logged, control returns to ReceiveCallBack, and that method posts the
                // next read.
                if (_socket == null || !_socket.Connected)
                {
                    Disconnect();
                }
                Console.WriteLine("****INFO - ERROR**** " + TerminalId);
                Log.Logger.Warn("AutoTerminal.ProcessReceived", "****INFO - ERROR**** " + TerminalId);
                Log.Logger.Warn("AutoTerminal.ProcessReceived", e.Message);
                Log.Logger.Warn("AutoTerminal.ProcessReceived", e.StackTrace);
            }
        }

        /// <summary>
        /// Clears ResponseFromTerminal before parsing, so the previous message is gone even when
        /// this method returns false.
        /// </summary>
        private bool ReadHeader(byte[] receivedBytes, int receivedLen)
        {
            ResponseFromTerminal.Len = 0;
            ResponseFromTerminal.MessageLength = 0;
            Array.Clear(ResponseFromTerminal.Buffer, 0, ResponseFromTerminal.Buffer.Length);

            if (EnableTls)
            {
                var decoder = System.Text.Encoding.UTF8.GetDecoder();
                var stringBuilder = new System.Text.StringBuilder();
                var chars = new Char[decoder.GetCharCount(receivedBytes, 0, 1)];
                decoder.GetChars(receivedBytes, 0, 1, chars, 0);
                stringBuilder.Append(chars);

                if (stringBuilder.ToString().IndexOf("<EOF>") != -1)
                {
                    // Clear stream from junk - message sent at closing the communcation
                    return false;
                }
            }

            // A zero-length read carries no header.
            if (receivedLen == 0) return false;

            // The length is read big-endian from the first two bytes: the first byte is shifted 8
            // bits and the second is OR-ed in. For example, 0x01 0x2C gives 300.
            using (var bin = new BinaryReader(new MemoryStream(receivedBytes, 0, BufferSize)))
            {
                ushort messageLength = 0;
                for (var i = 1; i >= 0; i--)
                {
                    messageLength |= (ushort)(bin.ReadByte() << (8 * i));
                }

                // Lengths above the 4096-byte message buffer are rejected; the ushort header
                // itself could announce up to 65535.
                if (messageLength > ResponseFromTerminal.Buffer.Length) return false;

                ResponseFromTerminal.MessageLength = messageLength;
                return true;
            }
        }

        /// <summary>
        /// The loop body runs at most once, because a successful copy sets Len to MessageLength.
        /// The whole body must sit right after the two header bytes. For example, MessageLength 300
        /// needs receivedLen of at least 302, and otherwise the method returns false.
        /// </summary>
        private bool ReadBody(byte[] receivedBytes, int receivedLen)
        {
            while (ResponseFromTerminal.Len < ResponseFromTerminal.MessageLength)
            {
                if (receivedLen == 0) return false;

                if (receivedLen > receivedBytes.Length ||
                    receivedLen - 2 < ResponseFromTerminal.MessageLength ||
                    ResponseFromTerminal.MessageLength > ResponseFromTerminal.Buffer.Length)
                {
                    return false;
                }

                Array.Copy(receivedBytes, 2, ResponseFromTerminal.Buffer, 0, ResponseFromTerminal.MessageLength);
                ResponseFromTerminal.Len = ResponseFromTerminal.MessageLength;
            }
            return true;
        }
    }
}
