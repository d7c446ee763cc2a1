/*
 * A singleton that starts the TCP server from the settings, blocks its caller until the server is
 * stopped, and connects terminals with the converter control. The server reports connects and
 * disconnects through TerminalHandled, which updates MultiTerminalService and raises
 * OnHandleTerminal. HandleClientMessage forwards complete messages to the terminal's control. The
 * reverse direction runs through IsOpenDelegate and SendMessageToTerminalDelegate, which
 * AutoTerminal subscribes when its Converter is assigned.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using MultiterminalXMLHandler;
using ValnoLio.Interfaces;
using ValnoLio.PropertyHandlers;

namespace ValnoLio
{
    /// <summary>
    /// Contains all functions for handling the TCP/IP connections and for communicating with the BAXI core.
    /// </summary>
    public class BaxiCore
    {
        private static BaxiCore _instance;

        /// <summary>
        /// Start waits on this event and StopListening sets it; as an AutoResetEvent it releases
        /// one waiter per Set.
        /// </summary>
        static readonly AutoResetEvent StopBaxiCore = new AutoResetEvent(false);

        public static BaxiCore Instance { get { return _instance ?? (_instance = new BaxiCore()); } }

        /// <summary>
        /// Method that starts the BaxiCore functionality.
        /// Starts a socket listening on that port.
        /// All received client connections and messages are handled in TcpServerSocket class.
        /// </summary>
        public void Start()
        {
            var localEndPoint = new IPEndPoint(IPAddress.Any, Setting.BaxiCorePort);
            TcpServerSocket.Instance.Init(localEndPoint,
                Convert.ToBoolean(Setting.EnableTls),
                TerminalHandled,
                Setting.LinkSendMessageDelay,
                Setting.LinkTimeout,
                Setting.LinkTimeoutPolling,
                Setting.LinkMaxConnections,
                Setting.HandShakeTimeout);

            // If listening cannot start, the process exits with code 1. In watch mode it first
            // waits for Enter, so the console output can still be read.
            if (!TcpServerSocket.Instance.StartListening())
            {
                if (Setting.watchProgramFlow == 1)
                {
                    Console.ReadLine();
                }
                Environment.Exit(1);
            }

            // Wait until listening is stopped
            StopBaxiCore.WaitOne();
        }

        public event TerminalHandlingEvent OnHandleTerminal;
        public event TerminalIdReceivedEventHandler OnTerminalIdReceived;

        /// <summary>
        /// Registers or removes an auto-connected terminal
        /// </summary>
        private void TerminalHandled(IAutoConnectedTerminal term, bool toAdd)
        {
            if (toAdd)
            {
                MultiTerminalService.AddNewTerminalForDelegateComm(term.IpAndPortNoDots, term.IpAddressStr, Setting.DelegateCommunication.ToString(),
                    Setting.BaxiCorePort.ToString());

                if (OnHandleTerminal != null)
                {
                    OnHandleTerminal(term, true);
                }
            }
            else
            {
                MultiTerminalService.RemoveAutoConnectedTerminal(term.TerminalId, term.IpAndPortNoDots, term.IpAddressStr);

                if (OnHandleTerminal != null)
                {
                    OnHandleTerminal(term, false);
                }
            }
        }

        /// <summary>
        /// Handles a complete message received from a terminal.
        /// </summary>
        public void HandleClientMessage(IAutoConnectedTerminal terminal)
        {
            // The first byte is the message type. For type 0x63 the terminal id is parsed first,
            // and subscribers and the control are reached only if an id was found. Every other
            // type is forwarded unchanged.
            var messageType = terminal.ResponseFromTerminal.Buffer[0];
            switch (messageType)
            {
                case 0x63:
                    terminal.SetTerminalId();
                    if (OnTerminalIdReceived != null && !String.IsNullOrEmpty(terminal.TerminalId))
                    {
                        OnTerminalIdReceived(terminal);
                    }
                    if (!String.IsNullOrEmpty(terminal.TerminalId))
                    {
                        SendMessageToBaxiNet(terminal);
                    }
                    break;
                default:
                    SendMessageToBaxiNet(terminal);
                    break;
            }
        }

        private void SendMessageToBaxiNet(IAutoConnectedTerminal term)
        {
            // Passing Len limits the control to the bytes actually copied for this message rather
            // than the whole 4096-byte buffer.
            term.Converter.BaxiCtrl.CoreReceiveMessageFromTerminal(term.ResponseFromTerminal.Buffer, term.ResponseFromTerminal.Len);
        }

        public void StopListening()
        {
            try
            {
                TcpServerSocket.Instance.StopListening();
                // Waits one second after stopping the server before releasing the thread blocked
                // in Start.
                Thread.Sleep(1000);
                StopBaxiCore.Set();
            }
            catch (Exception ex)
            {
                Log.Logger.Msg("BaxiCore.StopListening", ex.ToString());
            }
        }

        public bool IsOpenDelegate(string terminalId)
        {
            // Compares exact TerminalId strings; terminals that have not reported an id hold an
            // empty string.
            return TcpServerSocket.Instance.TerminalList.Any(x => x.Value.TerminalId == terminalId);
        }

        public void SendMessageToTerminalDelegate(string terminalId, byte[] buffer, int length)
        {
            // Matches either the terminal id or the address key, and the first match wins. An
            // unknown terminal is silently ignored. Only the first length bytes of the buffer are
            // copied for sending.
            var session = TcpServerSocket.Instance.TerminalList.FirstOrDefault(x => x.Value.TerminalId == terminalId || x.Value.IpAndPortNoDots == terminalId);

            if (session.Value == null) return;

            TcpServerSocket.Instance.StartSending(session.Value, buffer.Take(length).ToArray());
        }
    }
}
