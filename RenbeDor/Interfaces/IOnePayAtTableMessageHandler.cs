/*
 * Declares send methods toward Cynolia (as XML or JSON) and toward the ECR, calls to add and
 * remove terminals, and one event for each of these four kinds of traffic.
 * ITerminalWorker.ReceiveFromCynolia has the EventHandler<AgentEventArgs> shape, so it can be
 * attached to these events.
 */
using System;
using RenbeDor.Models;
using RenbeDor.Common;

namespace RenbeDor.Interfaces
{
    public interface IOnePayAtTableMessageHandler
    {
        event EventHandler<AgentEventArgs> OnSendToCynolia;
        event EventHandler<AgentEventArgs> OnSendToEcr;
        event EventHandler<AgentEventArgs> OnAddTerminal;
        event EventHandler<AgentEventArgs> OnRemoveTerminal;

        void SendXmlToCynolia(OnePaTSendEventArgs message);
        void SendJsonToCynolia(OnePaTSendEventArgs message);
        void SendToEcr(AgentEventArgs args);
        void AddTerminal(string terminalId, string curr, string lang);
        void RemoveTerminal(string terminalId);
    }
}
