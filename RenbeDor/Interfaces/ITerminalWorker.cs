/*
 * Per-terminal contract that the commands drive. It sends XML or JSON to the terminal, runs or
 * navigates to named commands, and records previous commands. It also holds session objects and
 * payment state and exposes the POS client.
 */
using System;
using System.Collections.Generic;
using RenbeDor.Common;
using RenbeDor.Models;

namespace RenbeDor.Interfaces
{
    public interface ITerminalWorker : IDisposable
    {
        string TerminalId { get; }
        void AdminFinish();
        void SendJson(object obj);
        void SendXml(object obj);
        string CurrencyCode { get; set; }
        void ExecuteCommand(string commandName, AgentResponse message = null);
        bool Enabled { get; set; }
        TerminalState State { get; set; }
        string CardRemoveToScreen { get; set; }
        IPosClient PosClient { get; }

        Common.Enum.AutoLoginType AutoLogin { get; }
        IDictionary<string, object> SessionObjects { get; }
        /// <summary>
        /// Commands read and write keys such as "CashierId", "SessionId" and "AutoLogin" here, and
        /// clear a key by setting it to null.
        /// </summary>
        void SetSessionObject(string key, object value);
        T GetSessionObject<T>(string key);

        string LastExecutedCommand { get; }

        string LangCode { get; }
        Tuple<string, AgentResponse> GetPreviousCommand();
        void AddPreviousCommand(string commandName, AgentResponse message);
        void LogCommandActivity(string source, string functionName, string messageType, string logMessage);
        void NavigateToCommand(string commandName, AgentResponse message = null);
        void RemovePreviousCommand(string commandName, int commandStep, AgentResponse message);
        Models.ScriptCommand GetCommandConfig(string commandName);
        PaymentSteps PaymentSteps { get; set; }
        TransactionStates TransactionStates { get; set; }
        int SalesPoint { get; set; }
        RenbeDor.TerminalConnectionStatus TerminalConnectionStatus { get; }
        /// <summary>
        /// Matches the EventHandler&lt;AgentEventArgs&gt; signature, so it can be subscribed to the
        /// message handler's events.
        /// </summary>
        void ReceiveFromCynolia(object sender, Models.AgentEventArgs e);
    }
}
