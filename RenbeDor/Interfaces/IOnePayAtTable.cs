/*
 * Top-level contract exposing the message handler, the terminal workers, the ECR id and logging,
 * plus per-terminal queries for pay-at-table status and idle-screen options.
 */
using System.Collections.Generic;

namespace RenbeDor.Interfaces
{
    public interface IOnePayAtTable
    {
        void Init();        
        IOnePayAtTableMessageHandler MessageHandler { get; }
        IList<ITerminalWorker> TerminalWorkers { get; }
        string EcrId { get; }
        bool IsPayAtTableEnabled(string terminalId);
        ILoggingService LoggingService { get; }
        IList<string> GetIdleScreenOptions(string terminalId);
    }
}
