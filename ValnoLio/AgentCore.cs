/*
 * Accepts till connections, reads length-framed XML requests on one thread per till and feeds each
 * request into the MessageConverter of the terminal its header names. Each converter's OnOutput is
 * subscribed once through Hook, and HandleOutput sends that output either to OnePayAtTable or back
 * to the till recorded in _lastRequester, or to every till when it is a broadcast. Start must run
 * before Listen, because Listen blocks on the listener that Start creates. StopListening ends the
 * accept loop and closes every till, which ends their Serve threads.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using BBS.BAXI;
using MultiterminalXMLHandler;
using NetsMessageConverter;
using RenbeDor;
using RenbeDor.Models;
using ValnoLio.Interfaces;
using ValnoLio.Log;
using ValnoLio.Miscellaneous;
using ValnoLio.PropertyHandlers;
using ValnoLio.Xml;

namespace ValnoLio
{
    /// <summary>
    /// Serves the tills on BaxiAgentPort: each message is NetsRequest XML in UTF-8 behind a 2-byte
    /// big-endian length, and replies are framed the same way. A request goes to the converter of
    /// the terminal its header names; the converter's output goes back to the till that last sent
    /// it a request, and a terminal that leaves the link takes that till with it. Pay-at-table
    /// terminals are served by OnePayAtTable instead of a till.
    /// </summary>
    public class AgentCore
    {
        /// <summary>
        /// Has one entry for each hooked converter, holding the till that last sent it a request,
        /// or null if none has yet; TryAdd on this map also guards against subscribing a converter
        /// twice.
        /// </summary>
        private readonly ConcurrentDictionary<MessageConverter, TcpClient> _lastRequester = new ConcurrentDictionary<MessageConverter, TcpClient>();

        /// <summary>
        /// The tills that are connected now; only the keys are used, for broadcasts and for closing
        /// on stop.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, bool> _clients = new ConcurrentDictionary<TcpClient, bool>();

        private TcpListener _listener;

        /// <summary>
        /// Set only once OnePayAtTable has initialised without throwing.
        /// </summary>
        private bool _payAtTable;

        /// <summary>
        /// Set by StopListening on one thread and read by Listen and every Serve thread.
        /// </summary>
        private volatile bool _shouldStop;

        /// <summary>
        /// Hooks up the configured terminals and pay at table, then opens the ECR port.
        /// </summary>
        public void Start()
        {
            // The configured terminals are hooked before the port opens, so their output already
            // has a handler when the first till asks.
            foreach (Terminal terminal in MultiTerminalService.BaxiTable.Values)
            {
                Hook(terminal.Converter);
            }
            try
            {
                OnePayAtTable.FilePath = Setting.BaxiAgentLogPath;
                OnePayAtTable.Instance.Init();
                OnePayAtTable.Instance.MessageHandler.OnSendToCynolia += SendToTerminal;
                _payAtTable = true;
            }
            catch (Exception e)
            {
                // A failed pay-at-table start is only logged; the tills are still served.
                Logger.Warn("AgentCore.Start", "Pay at table is off: " + e.GetBaseException().Message);
            }
            _listener = new TcpListener(IPAddress.Any, Setting.BaxiAgentPort);
            _listener.Start();
            Logger.Msg("AgentCore.Start", "Listening for ECRs on port " + Setting.BaxiAgentPort);
        }

        /// <summary>
        /// Accepts tills until StopListening; each is served on its own thread.
        /// </summary>
        public void Listen()
        {
            while (!_shouldStop)
            {
                TcpClient client;
                try
                {
                    // Blocks until a till connects; StopListening's listener Stop makes this call
                    // throw, which ends the loop.
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    break;
                }
                // The till is registered before its thread starts, so broadcasts and StopListening
                // already see it.
                _clients[client] = true;
                new System.Threading.Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        public void StopListening()
        {
            _shouldStop = true;
            _listener?.Stop();
            foreach (TcpClient client in _clients.Keys)
            {
                // Closing the client makes its Serve thread's pending Read throw, and that thread
                // then leaves through its catch.
                client.Close();
            }
        }

        /// <summary>
        /// A terminal on the link: on connect its converter is opened under its address; on
        /// disconnect its output and its pay-at-table worker go.
        /// </summary>
        public void HandleAutoConnectedTerminal(object term, bool toAdd)
        {
            var terminal = (IAutoConnectedTerminal)term;
            if (toAdd)
            {
                Hook(terminal.Converter);
                // The terminal is opened under its address as TerminalID, before it has named
                // itself; no till has asked this converter yet, so a reply reaches a till only as
                // a broadcast.
                terminal.Converter.Input(XmlUtils.XmlFromString("<NetsRequest><MessageHeader ECRID=\"BaxiCore\" TerminalID=\"" +
                    terminal.IpAndPortNoDots + "\" VersionNumber=\"\"/><Open/></NetsRequest>"));
            }
            else
            {
                terminal.Converter.ClearOutput();
                // Drops the till link and the hook entry of this converter.
                _lastRequester.TryRemove(terminal.Converter, out TcpClient _);
                if (_payAtTable && !string.IsNullOrEmpty(terminal.TerminalId))
                {
                    OnePayAtTable.Instance.MessageHandler.RemoveTerminal(terminal.TerminalId);
                }
            }
        }

        /// <summary>
        /// A terminal on the link has named itself: its ini takes the id, and it is served under it.
        /// </summary>
        public void SetTerminalId(object term)
        {
            var terminal = (IAutoConnectedTerminal)term;
            // Renames the terminal's ini from its address to its id, passing the delegation and
            // BaxiCore port settings as text.
            MultiTerminalService.ChangeIpAddressToTerminalId(terminal.IpAndPortNoDots, terminal.IpAddressStr, terminal.TerminalId,
                Setting.DelegateCommunication.ToString(), Setting.BaxiCorePort.ToString());
            terminal.Converter.TerminalID = terminal.TerminalId;
            // An existing table entry keeps its fields and only takes this converter; a new entry
            // uses the id as both Id and Name.
            MultiTerminalService.BaxiTable.GetOrAdd(terminal.TerminalId, id => new Terminal { Id = id, Name = id, ConnectionType = "TCP" }).Converter = terminal.Converter;
            MultiTerminalService.UpdateIsTerminalConnected(terminal.TerminalId, true);
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[2];
                while (!_shouldStop && Read(stream, header))
                {
                    // The two header bytes give the body length, high byte first: 0x01 0x2C gives
                    // 300 bytes, so a body can be at most 65535 bytes long.
                    byte[] message = new byte[(header[0] << 8) | header[1]];
                    if (!Read(stream, message))
                    {
                        break;
                    }
                    HandleRequest(client, Encoding.UTF8.GetString(message));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Logger.Msg("AgentCore.Serve", "ECR connection closed: " + e.Message);
            }
            // Reached on end of stream, on stop and on the caught errors, so the till leaves the
            // set and its socket closes in all of these cases.
            _clients.TryRemove(client, out bool _);
            client.Close();
        }

        private static bool Read(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                // NetworkStream.Read may return fewer bytes than asked for, so it loops until the
                // buffer is full; 0 means the peer closed, and a frame cut short is reported as
                // false.
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void HandleRequest(TcpClient client, string text)
        {
            XmlDocument xml;
            try
            {
                xml = XmlUtils.XmlFromString(text);
            }
            catch (XmlException e)
            {
                Logger.Warn("AgentCore.HandleRequest", "Not XML: " + e.Message);
                Send(client, Error(ErrorCodes.FORMAT_ERROR, "FORMAT_ERROR", "", ""));
                return;
            }
            // A missing header attribute becomes the empty string, and the lookup below then runs
            // with that key.
            string terminalId = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@TerminalID") ?? "";
            string ecrId = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@ECRID") ?? "";
            Terminal terminal;
            if (!MultiTerminalService.BaxiTable.TryGetValue(terminalId, out terminal))
            {
                Send(client, Error(ErrorCodes.TERMINAL_NOT_CONNECTED, "TERMINAL_NOT_CONNECTED", ecrId, terminalId));
                return;
            }
            // Also hooks terminals added to BaxiTable after Start.
            Hook(terminal.Converter);
            // Recorded before Input, so output the converter raises while handling this request
            // already goes to this till.
            _lastRequester[terminal.Converter] = client;
            try
            {
                terminal.Converter.Input(xml);
            }
            catch (Exception e)
            {
                Logger.Warn("AgentCore.HandleRequest", e.ToString());
                // The error goes out through the converter's own output, so HandleOutput routes it
                // to the till just recorded.
                terminal.Converter.RaiseError(ErrorCodes.FORMAT_ERROR, "FORMAT_ERROR", ecrId, terminalId);
            }
        }

        /// <summary>
        /// Output for pay at table goes to OnePayAtTable; a terminal's ready message with pay-table
        /// data first sets up its worker. Everything else goes to the till.
        /// </summary>
        private void HandleOutput(MessageConverter converter, XmlDocument xml, bool broadcast)
        {
            string terminalId = XmlUtils.GetNodeValue(xml, "/NetsResponse/MessageHeader/@TerminalID");
            bool toPayAtTable = _payAtTable && XmlUtils.GetNodeValue(xml, "/NetsResponse/MessageHeader/@ECRID") == OnePayAtTable.Instance.EcrId;
            // OptionalData is read only from a Dfs13TerminalReady response.
            string optionalData = XPathUtil.XmlXpathMatch(xml, "/NetsResponse/Dfs13TerminalReady") ? XmlUtils.GetNodeValue(xml, "/NetsResponse/OptionalData") : null;
            if (_payAtTable && !string.IsNullOrEmpty(optionalData))
            {
                TerminalAttributes attributes = new JavaScriptSerializer().Deserialize<PayTableInfo>(optionalData).Od.TermAttr;
                OnePayAtTable.Instance.MessageHandler.AddTerminal(terminalId, attributes.CurrencyCode, attributes.Language);
                // Unlike the branch below, this one does not return, so the ready message also
                // reaches the tills.
                OnePayAtTable.Instance.MessageHandler.SendToEcr(new AgentEventArgs { TerminalId = terminalId, Xml = xml });
            }
            else if (toPayAtTable)
            {
                OnePayAtTable.Instance.MessageHandler.SendToEcr(new AgentEventArgs { TerminalId = terminalId, Xml = xml });
                return;
            }
            TcpClient client;
            if (broadcast)
            {
                foreach (TcpClient to in _clients.Keys)
                {
                    Send(to, xml);
                }
            }
            else if (_lastRequester.TryGetValue(converter, out client) && client != null)
            {
                Send(client, xml);
            }
        }

        /// <summary>
        /// Subscribes a converter's output once, also one a terminal added while the program runs;
        /// it is kept in _lastRequester, with no till until one asks it.
        /// </summary>
        private void Hook(MessageConverter converter)
        {
            // TryAdd fails for a converter that is already present, which leaves its till as it is
            // and skips a second subscription.
            if (_lastRequester.TryAdd(converter, null))
            {
                converter.OnOutput += HandleOutput;
            }
        }

        /// <summary>
        /// Carries messages from the pay-at-table workers into the converter of the terminal they
        /// name.
        /// </summary>
        private void SendToTerminal(object sender, AgentEventArgs e)
        {
            Terminal terminal;
            if (MultiTerminalService.BaxiTable.TryGetValue(e.TerminalId, out terminal))
            {
                terminal.Converter.Input(e.Xml);
            }
            else
            {
                Logger.Warn("AgentCore.SendToTerminal", "No terminal " + e.TerminalId);
            }
        }

        private static XmlDocument Error(int code, string text, string ecrId, string terminalId)
        {
            // Fills a fixed error template, e.g. code and text FORMAT_ERROR with the till's ECRID
            // and TerminalID, the same NetsResponse shape a terminal's own error takes.
            var xml = XmlUtils.XmlFromString("<NetsResponse><MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/><Dfs13Error><ErrorCode/><ErrorString/></Dfs13Error></NetsResponse>");
            XmlUtils.SetNodeValue(xml, "/NetsResponse/MessageHeader/@ECRID", ecrId);
            XmlUtils.SetNodeValue(xml, "/NetsResponse/MessageHeader/@TerminalID", terminalId);
            XmlUtils.SetNodeValue(xml, "/NetsResponse/Dfs13Error/ErrorCode", code.ToString());
            XmlUtils.SetNodeValue(xml, "/NetsResponse/Dfs13Error/ErrorString", text);
            return xml;
        }

        private static void Send(TcpClient client, XmlDocument xml)
        {
            byte[] message = Encoding.UTF8.GetBytes(XmlUtils.StringFromXml(xml));
            byte[] frame = new byte[message.Length + 2];
            // The length goes high byte first, matching Serve: 300 bytes gives 0x01 then 0x2C.
            frame[0] = (byte)(message.Length >> 8);
            frame[1] = (byte)message.Length;
            message.CopyTo(frame, 2);
            try
            {
                // Locking on the client keeps whole frames from interleaving when a till's request
                // thread and converter threads write to it at the same time.
                lock (client)
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // A failed write is only logged; the till stays in _clients until its Serve thread
                // ends.
                Logger.Warn("AgentCore.Send", "ECR gone: " + e.Message);
            }
        }
    }
}
