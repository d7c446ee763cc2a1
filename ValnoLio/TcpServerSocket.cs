/*
 * Accepts TCP connections on one end point, optionally over TLS, and gives each one a terminal
 * object popped from a fixed pool that Init builds. A new connection sits in TerminalCheckList,
 * keyed by its address without dots and colons. TerminalConnected then moves it to TerminalList,
 * at once for plain TCP or when the TLS handshake event fires. A polling timer disconnects
 * connections that stall in either stage or stop receiving. DisconnectTerminal removes the
 * terminal from both dictionaries, releases it, notifies the registered handler and pushes it back
 * onto the pool. Init must run before StartListening.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ValnoLio.Interfaces;
using ValnoLio.PropertyHandlers;
using NetsMessageConverter.Handlers;
using Timer = System.Timers.Timer;

namespace ValnoLio
{
    public delegate void TerminalIdReceivedEventHandler(object term);

    public delegate void TerminalHandlingEvent(object term, bool toAdd);

    public class TcpServerSocket
    {
        /// <summary>
        /// Gives the default link timeout of 5000 ms and, doubled, the default handshake timeout of
        /// 10000 ms.
        /// </summary>
        private const int FiveSeconds = 5 * 1000;

        private readonly object lockObject = new object();

        private static TcpServerSocket _instance;

        #region variables with default values

        /// <summary>
        /// The default value for sending delay is 10 ms...
        /// </summary>
        private int _linkSendMessageDelay = 10;

        /// <summary>
        /// How frequently the timer can be elapsed to check the connections
        /// Default value is 1 second
        /// </summary>
        private int _linkTimeoutPolling = 1000;

        /// <summary>
        /// How long the connection stays untouched
        /// after this timestamp passes, the connection is closed.
        /// Default value is 5 seconds
        /// </summary>
        private int _linkTimeout = FiveSeconds;

        /// <summary>
        /// The Handshake from the Terminal must arrive using this window in milliseconds
        /// default value is 10 seconds
        /// </summary>
        private int _handShakeTimeout = FiveSeconds * 2;

        /// <summary>
        /// Pool of idle terminal objects, filled by Init and refilled by DisconnectTerminal; when
        /// Pop finds it empty, AcceptCallback closes the new connection.
        /// </summary>
        private AutoConnectedTerminalStack _terminalStack;
        #endregion

        /// <summary>
        /// Loaded by StartListening only when TLS is enabled, and handed to each terminal's
        /// InitSslStream.
        /// </summary>
        private X509Certificate2 _serverCertificate;

        private Timer _timerForTimeOut;

        private IPEndPoint _localEndPoint;
        private TcpListener _tcpListener;

        /// <summary>
        /// Set by StopListening and cleared by StartListening; while it is set, AcceptCallback
        /// neither accepts nor starts the next accept, which ends the accept loop.
        /// </summary>
        private bool _isDisposing;
        private bool _enableTls;

        /// <summary>
        /// Invoked with true when a terminal enters TerminalList and with false when a terminal is
        /// disconnected.
        /// </summary>
        private TerminalHandle _terminalHandleEvent;

        /// <summary>
        /// Connections accepted but not yet moved to TerminalList; the timer disconnects any entry
        /// older than 6000 ms by ConnectionTimestamp.
        /// </summary>
        public ConcurrentDictionary<string, IAutoConnectedTerminal> TerminalCheckList;
        /// <summary>
        /// Connections past accept (and past TLS when enabled), under the same key; AcceptCallback
        /// closes a new connection whose key is already here.
        /// </summary>
        public ConcurrentDictionary<string, IAutoConnectedTerminal> TerminalList;

        public delegate void StartSendingDelegate(IAutoConnectedTerminal terminal, byte[] data);

        public delegate void AutoConnectedPosDelegate(IAutoConnectedTerminal autoConnectedPos);

        public delegate void SslHandshakeDone(IAutoConnectedTerminal term);

        /// <summary>
        /// The handler type for _terminalHandleEvent: true for a terminal added to TerminalList,
        /// false for one disconnected.
        /// </summary>
        public delegate void TerminalHandle(IAutoConnectedTerminal client, bool toAdd);

        /// <summary>
        /// Creates the shared instance on first access, so every caller works with the same pool,
        /// dictionaries and timer.
        /// </summary>
        public static TcpServerSocket Instance => _instance ?? (_instance = new TcpServerSocket());

        /// <summary>
        /// Stores the settings, builds a pool of linkMaxConnections terminals and starts the
        /// timeout timer. Each terminal's converter must warm up; one failure throws, leaving the
        /// terminals already pushed in the new pool. The handler is added with +=, so every further
        /// call to Init registers it again and creates a new pool.
        /// </summary>
        public void Init(IPEndPoint localEndPoint, bool enableTls, TerminalHandle terminalHandled, int linkSendMessageDelay, int linkTimeout, int linkTimeoutPolling, int linkMaxConnections, int handShakeTimeout)
        {
            SetLocalEndPoint(localEndPoint);

            // Stored before the pool is built, because createAutoConnectedTerminal copies this
            // flag into every terminal and wires the handshake event only when it is set.
            _enableTls = enableTls;
            _terminalHandleEvent += terminalHandled; // initialize the delegate

            _linkSendMessageDelay = linkSendMessageDelay;
            _linkTimeout = linkTimeout;
            _linkTimeoutPolling = linkTimeoutPolling;
            _handShakeTimeout = handShakeTimeout;

            _terminalStack = new AutoConnectedTerminalStack(linkMaxConnections);

            for (var i = 0; i < linkMaxConnections; i++)
            {
                var terminal = createAutoConnectedTerminal();

                if (terminal.Converter.BaxiCtrl.WarmUp())
                    _terminalStack.Push(terminal);
                else
                    throw new Exception("Failed to create AutoTerminal Pool");
            }

            Log.Logger.Msg("TcpServerSocket.Init", $"Warmup complete, started: {linkMaxConnections} terminals");

            StartTimer();
        }

        /// <summary>
        /// Each new terminal starts with IsReleased set, so DisconnectTerminal ignores it until
        /// AcceptCallback clears the flag. Its disconnect, message and send callbacks are wired to
        /// this server's methods.
        /// </summary>
        private IAutoConnectedTerminal createAutoConnectedTerminal()
        {
            var toAdd = new AutoTerminal()
            {
                Converter = new NetsMessageConverter.MessageConverter(),
                EnableTls = _enableTls,
                IsReleased = true,
            };

            toAdd.Converter.BaxiCtrl.DelegateCommunication = (int)DoDelegation.bypass;
            toAdd.Converter.BaxiCtrl.SocketListenerPort = Setting.BaxiCorePort;
            toAdd.RemoveSocketConnection += RemoveSocketConnection;
            toAdd.HandleMessageFromPos += HandleMessageFromPos;
            toAdd.StartSendingToPos += StartSending;

            if (_enableTls)
            {
                // Only TLS terminals report handshake completion; AcceptCallback calls
                // TerminalConnected directly for plain connections.
                toAdd.SslHandshakeDoneEvent += TerminalConnected;
            }

            return toAdd;
        }

        public void SetLocalEndPoint(IPEndPoint localEndPoint)
        {
            _localEndPoint = localEndPoint;
        }

        /// <summary>
        /// Returns false when the certificate cannot be used or the listener cannot start. Both
        /// dictionaries are recreated on every call.
        /// </summary>
        public bool StartListening()
        {
            // Cleared first so that a restart after StopListening accepts connections again.
            _isDisposing = false;

            if (_enableTls)
            {
                // The certificate file is looked up beside the running assembly; without it, TLS
                // listening does not start.
                var filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "localhost.pfx");

                if (!File.Exists(filePath))
                {
                    Log.Logger.Msg("TcpServerSocket.StartListening", "Certificate file missing: " + filePath);
                    if (Setting.watchProgramFlow == 1)
                    {
                        Console.WriteLine(@"Certificate file missing: {0}", filePath);
                    }

                    return false;
                }

                _serverCertificate = new X509Certificate2(filePath, "<certificate-password>");


                if (_serverCertificate == null)
                {
                    return false;
                }
            }

            // The listener and both dictionaries are created anew on each call.
            _tcpListener = new TcpListener(_localEndPoint);

            TerminalList = new ConcurrentDictionary<string, IAutoConnectedTerminal>();
            TerminalCheckList = new ConcurrentDictionary<string, IAutoConnectedTerminal>();

            try
            {
                _tcpListener.Start();
                // Starts the accept loop; AcceptCallback starts the next accept itself, so one
                // call here keeps it running.
                _tcpListener.BeginAcceptTcpClient(AcceptCallback, _tcpListener);
            }
            catch (Exception ex)
            {
                Log.Logger.Msg("TcpServerSocket.StartListening", $"Error on StartListening method: {ex.Message}\n");
                if (Setting.watchProgramFlow == 1)
                {
                    Console.WriteLine(ex.ToString());
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves a terminal from TerminalCheckList to TerminalList and stamps LastReceiveTimeStamp,
        /// so the keepalive timeout counts from this moment. If the key is already in TerminalList,
        /// TryAdd keeps the older entry and this terminal is not added, yet the handler is still
        /// invoked with true.
        /// </summary>
        public void TerminalConnected(IAutoConnectedTerminal newTerminal)
        {
            newTerminal.LastReceiveTimeStamp = DateTime.Now;

            IAutoConnectedTerminal t;
            if (!TerminalCheckList.TryRemove(newTerminal.IpAndPortNoDots, out t))
            {
                Log.Logger.Msg("TcpServerSocket.TerminalConnected", "Failed to remove terminal from TerminalCheckList: " + newTerminal.IpAndPortNoDots);
            }

            TerminalList.TryAdd(newTerminal.IpAndPortNoDots, newTerminal);
            _terminalHandleEvent?.Invoke(newTerminal, true);
        }

        /// <summary>
        /// Runs once per accepted connection. A connection whose key is already in TerminalList is
        /// closed. Otherwise a pooled terminal takes over the socket and enters TerminalCheckList
        /// before TLS setup or receiving starts. Each path starts the next accept unless the
        /// listener is gone or _isDisposing is set.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            IAutoConnectedTerminal newTerminal = null;
            try
            {
                if (_tcpListener != null && !_isDisposing)
                {
                    TcpClient acceptedClient = _tcpListener.EndAcceptTcpClient(ar);
                    IAutoConnectedTerminal anExistingTerminal;

                    // The key drops every dot and colon from the remote end point text, so an end
                    // point written as a.b.c.d:p becomes abcdp.
                    string ipAndPort = acceptedClient.Client.RemoteEndPoint.ToString().Replace(".", "").Replace(":", "");

                    Log.Logger.Msg("TcpServerSocket.AcceptCallback", "New terminal connection: " + ipAndPort);

                    TerminalList.TryGetValue(ipAndPort, out anExistingTerminal);

                    if (anExistingTerminal == null)
                    {
                        // A null result is treated as an empty pool.
                        newTerminal = _terminalStack.Pop();

                        if (newTerminal == null)
                        {
                            acceptedClient.Close();
                            Log.Logger.Msg("TcpServerSocket.AcceptCallback", "terminal stack is depleted, no new connections are available");

                            _tcpListener.BeginAcceptTcpClient(AcceptCallback, _tcpListener);
                            return;
                        }

                        // Clearing IsReleased lets DisconnectTerminal act on this terminal from
                        // now on; ConnectionTimestamp drives the 6000 ms check-list timeout and
                        // StartHandShake the handshake timeout.
                        newTerminal.IsReleased = false;
                        newTerminal.Socket = acceptedClient.Client;
                        newTerminal.ConnectionTimestamp = DateTime.Now;
                        newTerminal.StartHandShake = DateTime.Now;
                        
                        // A failed add is only logged and the connection carries on.
                        if (!TerminalCheckList.TryAdd(ipAndPort, newTerminal)) {
                            Log.Logger.Msg("TcpServerSocket.AcceptCallback", "Failed to add to TerminalCheckList: " + ipAndPort);
                        }

                        if (_enableTls)
                        {
                            // Completion is reported through SslHandshakeDoneEvent, which
                            // createAutoConnectedTerminal wired to TerminalConnected.
                            newTerminal.InitSslStream(acceptedClient, _serverCertificate);
                        }
                        else
                        {
                            // Plain TCP has no TLS stage, so the terminal goes straight to
                            // TerminalList, before its first read can find it gone.
                            TerminalConnected(newTerminal);
                            // Receiving starts only after the terminal is in TerminalList.
                            newTerminal.StartReceiving();
                        }
                    }
                    else
                    {
                        // The duplicate connection is closed while the existing terminal keeps its
                        // socket.
                        acceptedClient.Close();
                        Log.Logger.Msg("TcpServerSocket.AcceptCallback", "client already exists: " + ipAndPort);
                    }

                    _tcpListener.BeginAcceptTcpClient(AcceptCallback, _tcpListener);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Msg("TcpServerSocket.AcceptCallback", $"Error on AcceptCallback method: {ex.Message}\n");
                if (Setting.watchProgramFlow == 1)
                {
                    Console.WriteLine(ex.ToString());
                }
                // A terminal popped in this call goes through the normal disconnect path.
                if (newTerminal != null)
                {
                    // Invokes the delegates.
                    DisconnectTerminal(newTerminal);
                }
                // Keeps the accept loop going after an error as long as a listener exists.
                if (_tcpListener != null)
                {
                    _tcpListener.BeginAcceptTcpClient(AcceptCallback, _tcpListener);
                }
            }
        }

        /// <summary>
        /// Starts the user defined timer
        /// </summary>
        private void StartTimer()
        {
            // The interval is _linkTimeoutPolling, so every timeout is noticed up to one interval
            // late.
            _timerForTimeOut = new Timer(_linkTimeoutPolling);
            _timerForTimeOut.Elapsed += OnTimedEvent;
            _timerForTimeOut.AutoReset = true;
            _timerForTimeOut.Enabled = true;
        }

        /// <summary>
        /// Runs on each timer tick in two passes. The first collects TerminalCheckList entries more
        /// than 6000 ms past ConnectionTimestamp and disconnects them on a task that is not
        /// awaited. The second drops TerminalList entries that have no TerminalId once
        /// StartHandShake is older than _handShakeTimeout, and entries that have one once
        /// LastReceiveTimeStamp is older than _linkTimeout. With 1000 ms polling and a 5000 ms
        /// timeout, a terminal last heard at time zero is dropped at the first tick after 5000 ms,
        /// that is, between 5 and 6 seconds.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            Task disconnectTask = null;
            
            /********************************************/
            // look for TLS / Device Attributes timeouts
            /********************************************/
            {
                var terminalsToDisconnect = new List<IAutoConnectedTerminal>();
                foreach (var terminal in TerminalCheckList)
                {
                    // IF CONNECTED ANYWHERE BETWEEN TLS OR RECEIVING DEVICE ATTRIBUTES
                    if (terminal.Value.ConnectionTimestamp != null && DateTime.Now.Subtract(terminal.Value.ConnectionTimestamp.Value).TotalMilliseconds > 6000)
                    {
                        Log.Logger.Msg("TcpServerSocket.OnTimedEvent", "TLS or Device Attribute handshake timeout: " + terminal.Value.IpAndPortNoDots);
                        terminalsToDisconnect.Add(terminal.Value);
                    }
                }

                if (terminalsToDisconnect.Count > 0)
                {
                    // The tick does not wait for this task, so the keepalive pass can run while
                    // these disconnects are still going on.
                    disconnectTask = Task.Run(() =>
                    {
                        terminalsToDisconnect.ForEach(terminal =>
                        {
                            Log.Logger.Msg("TcpServerSocket.OnTimedEvent", "Disconnecting: " + terminal.IpAndPortNoDots);
                            DisconnectTerminal(terminal);
                        });
                    });
                }
            }



            /********************************************/
            // look for keepalive timeouts
            /********************************************/
            foreach (var t in TerminalList)
            {
                // DEVICE ATTRIBUTE TIMEOUT
                // IF THE TERMINAL IS STUCK WAITING FOR HANDSHAKE FOR OVER X SECONDS
                // DISCONECT
                if (string.IsNullOrEmpty(t.Value.TerminalId))
                {
                    // A terminal without a TerminalId is timed from StartHandShake, which
                    // AcceptCallback set when the connection arrived.
                    if (t.Value.StartHandShake != null)
                    {
                        if (DateTime.Now.Subtract(t.Value.StartHandShake.Value).TotalMilliseconds > _handShakeTimeout)
                        {
                            Log.Logger.Msg("TcpServerSocket.OnTimedEvent", "Disconnecting due to HandShake timeout: " + t.Value.IpAndPortNoDots);
                            DisconnectTerminal(t.Value);
                            continue;
                        }
                    }
                }


                // KEEP ALIVE TIMEOUT
                if (!string.IsNullOrEmpty(t.Value.TerminalId))
                {
                    // Keepalive is measured from LastReceiveTimeStamp, which TerminalConnected
                    // first sets on entry to TerminalList.
                    if (t.Value.LastReceiveTimeStamp != null)
                    {
                        var lastConnCheckTmStamp = DateTime.Now;

                        if (lastConnCheckTmStamp.Subtract(t.Value.LastReceiveTimeStamp.Value).TotalMilliseconds > _linkTimeout)
                        {
                            Log.Logger.Msg("TcpServerSocket.OnTimedEvent", "Disconnecting due to KeepAlive timeout: " + t.Value.TerminalId);

                            DisconnectTerminal(t.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefixes data with its length in two big-endian bytes and starts an asynchronous write
        /// that SendCallback completes. Nothing is sent when the socket is missing or not
        /// connected, or in TLS mode before the stream exists and its handshake is done. An
        /// exception while starting the write disconnects the terminal.
        /// </summary>
        public void StartSending(IAutoConnectedTerminal terminal, byte[] data)
        {
            try
            {
                if (terminal.Socket != null && terminal.Socket.Connected)
                {
                    // Prefix the data with its length in 2 bytes
                    var sendBuffer = new byte[data.Length + 2];
                    // For a 300-byte message, 300 >> 8 gives 0x01 and 300 & 0xff gives 0x2C; only
                    // the low 16 bits of the length are kept.
                    sendBuffer[0] = (byte)(data.Length >> 8);
                    sendBuffer[1] = (byte)(data.Length & 0xff);
                    Array.Copy(data, 0, sendBuffer, 2, data.Length);

                    // Speed regulation
                    if (data.Length > 0 && _linkSendMessageDelay > 0)
                    {
                        // The sleep blocks the calling thread before each non-empty message,
                        // spacing out consecutive sends by at least this many milliseconds.
                        Thread.Sleep(_linkSendMessageDelay);
                    }

                    if (_enableTls)
                    {
                        if (terminal.SslStream != null && terminal.IsSslStreamHandshakeDone)
                        {
                            // data.Length + 2 equals sendBuffer.Length, so the prefix and the
                            // whole payload are written.
                            terminal.SslStream.BeginWrite(sendBuffer, 0, data.Length + 2, SendCallback, terminal);
                        }
                    }
                    else
                    {
                        terminal.Socket.BeginSend(sendBuffer, 0, sendBuffer.Length, SocketFlags.None, SendCallback, terminal);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Msg("TcpServerSocket.StartSending", $"Error on StartSending method: {ex.Message}\n");
                DisconnectTerminal(terminal);
            }
        }

        /// <summary>
        /// Returns a terminal to the pool after removing it from both dictionaries; null, released
        /// and shutting-down terminals are left alone. A terminal found in TerminalList is
        /// released, reported with false and pushed. A terminal missing from it also has its TLS
        /// stream and socket disposed. If it is a TLS terminal whose handshake had not finished, it
        /// is pushed without invoking the handler; any other is reported with false first.
        /// </summary>
        private void DisconnectTerminal(IAutoConnectedTerminal terminal)
        {
            Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Before disconnect. TerminalList size: " + TerminalList.Count + " / TerminalCheckList size: " + TerminalCheckList.Count + " / TerminalStack size: " + _terminalStack.StackSize);

            if (terminal == null)
            {
                Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Tried disconnecting a null terminal");
                return;
            }

            // A released terminal is shut down or back in the pool: a late disconnect, such as
            // that of a read failing on its dropped connection, leaves it alone.
            if (terminal.IsPendingShutdown || terminal.IsReleased)
            {
                Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Terminal already shutting down: " + terminal.IpAndPortNoDots);
                return;
            }

            IAutoConnectedTerminal t;
            if (!TerminalCheckList.TryRemove(terminal.IpAndPortNoDots, out t)) {
                Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Failed to remove terminal from TerminalCheckList: " + terminal.IpAndPortNoDots);
            }

            // whether this terminal exists or not - clean it up and don't care
            IAutoConnectedTerminal term;
            // The entry removed from the dictionary is the object that is released, reported and
            // pushed.
            if (TerminalList.TryRemove(terminal.IpAndPortNoDots, out term))
            {
                Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Disconnecting terminal: " + terminal.TerminalId);
                term.Release();

                _terminalHandleEvent?.Invoke(term, false);

                // enqueue
                _terminalStack.Push(term);
            }
            else
            {
                if (_enableTls && !terminal.IsSslStreamHandshakeDone)
                {
                    Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Disconnecting terminal before successful TLS handshake: " + terminal.IpAndPortNoDots);

                    terminal.Release();

                    try
                    {
                        // An exception from either Dispose call is only logged, and the terminal
                        // is still pushed back onto the pool.
                        terminal.SslStream.Dispose();
                        terminal.Socket.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", $"Exception when disposing Socket & SslStream: {ex.Message}");
                    }

                    Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Re-using the old terminal, pushing to stack");
                    _terminalStack.Push(terminal);
                }
                else
                {
                    Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Couldn't find the terminal from TerminalList: " + terminal.TerminalId + " / " + terminal.IpAndPortNoDots);

                    terminal.Release();

                    try
                    {
                        terminal.SslStream.Dispose();
                        terminal.Socket.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", $"Exception when disposing Socket & SslStream: {ex.Message}");
                    }

                    // Reported with false although the terminal was not found in TerminalList.
                    _terminalHandleEvent?.Invoke(terminal, false);

                    Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "Re-using the old terminal, pushing to stack");
                    _terminalStack.Push(terminal);
                }
            }

            Log.Logger.Msg("TcpServerSocket.DisconnectTerminal", "After disconnect. TerminalList size: " + TerminalList.Count + " / TerminalCheckList size: " + TerminalCheckList.Count + " / TerminalStack size: " + _terminalStack.StackSize);
        }
        
        /// <summary>
        /// Completes the write started by StartSending, choosing EndWrite or EndSend with the same
        /// TLS test StartSending used. An ObjectDisposedException is only logged and leaves the
        /// terminal connected; any other exception disconnects it.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            IAutoConnectedTerminal currentTerminal = null;
            try
            {
                currentTerminal = (IAutoConnectedTerminal)ar.AsyncState;
                var tSocket = currentTerminal.Socket;
                var sslStream = currentTerminal.SslStream;

                if (_enableTls && currentTerminal.SslStream != null && currentTerminal.IsSslStreamHandshakeDone)
                {
                    sslStream.EndWrite(ar);
                }
                else
                {
                    int numberOfBytesSent = tSocket.EndSend(ar);
                    // The count includes the two prefix bytes, so only writes that carried a
                    // payload are printed.
                    if (numberOfBytesSent > 2)
                    {
                        if (Setting.watchProgramFlow == 1)
                        {
                            Console.WriteLine(@"Sent {0} bytes to client.", numberOfBytesSent);
                        }
                    }
                }
            }
            catch (ObjectDisposedException ode)
            {
                Console.WriteLine($"Disposed object in SendCallback: {ode.Message}\n");
                Log.Logger.Msg("TcpServerSocket.SendCallback",
                    $"Disposed object in SendCallback: {ode.Message}\n");
            }
            catch (Exception ex)
            {
                Log.Logger.Msg("TcpServerSocket.SendCallback", $"Error on SendCallback method: {ex.Message}\n");
                if (Setting.watchProgramFlow == 1)
                {
                    Console.WriteLine(ex.ToString());
                }
                if (currentTerminal != null)
                {
                    DisconnectTerminal(currentTerminal);
                }
            }
        }

        /// <summary>
        /// Stops the timer, then the listener, then disconnects every terminal in TerminalList and
        /// in TerminalCheckList. Setting _isDisposing and clearing _tcpListener stop a pending
        /// AcceptCallback from accepting or starting the next accept. Any exception is logged and
        /// ends the shutdown at the step where it happened.
        /// </summary>
        public void StopListening()
        {
            try
            {
                _isDisposing = true;
                if (_timerForTimeOut != null)
                {
                    _timerForTimeOut.Enabled = false;
                    _timerForTimeOut.Stop();
                    _timerForTimeOut.Close();
                }
                if (_tcpListener != null)
                {
                    _tcpListener.Stop();
                    _tcpListener.Server.Close();
                    _tcpListener.Server.Dispose();
                    _tcpListener = null;
                    Log.Logger.Msg("TcpServerSocket.StopListening", "Baxi Core listener stopped.");
                }

                // Terminals still in their TLS handshake are only in TerminalCheckList.
                CleanUpTerminalList();
                // Enumerating a ConcurrentDictionary allows DisconnectTerminal to remove entries
                // while this loop runs.
                foreach (var terminal in TerminalCheckList.Values)
                {
                    DisconnectTerminal(terminal);
                }
            }
            catch (SocketException ex)
            {
                if (Setting.watchProgramFlow == 1)
                {
                    Console.Write(ex.Message);
                }
                Log.Logger.Msg("TcpServerSocket.StopListening", ex.Message);
                Log.Logger.Msg("TcpServerSocket.StopListening", ex.StackTrace);
            }
            catch (Exception ex)
            {
                Log.Logger.Msg("TcpServerSocket.StopListening", ex.Message);
                Log.Logger.Msg("TcpServerSocket.StopListening", ex.StackTrace);
            }
        }

        /// <summary>
        /// Disconnects whichever entry comes first until TerminalList is empty, so each
        /// DisconnectTerminal call must remove the entry it is given for the loop to end.
        /// </summary>
        private void CleanUpTerminalList()
        {
            while (!TerminalList.IsEmpty)
            {
                var entry = TerminalList.First();
                if (entry.Value != null)
                {
                    DisconnectTerminal(entry.Value);
                }
            }
        }

        /// <summary>
        /// Wired into every pooled terminal as its disconnect callback; exceptions are written only
        /// to the console.
        /// </summary>
        internal void RemoveSocketConnection(IAutoConnectedTerminal terminal)
        {
            try
            {
                // INVOKES THE DELEGATES
                DisconnectTerminal(terminal);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Called from AutoConnectedTerminal.HandleMessage()
        /// </summary>
        /// <param name="pos"></param>
        internal void HandleMessageFromPos(IAutoConnectedTerminal pos)
        {
            // The whole terminal object is passed to the shared BaxiCore instance.
            BaxiCore.Instance.HandleClientMessage(pos);
        }
    }
}
