/*
 * Defines what every terminal command exposes: its name and step, handlers for incoming,
 * local-mode, cancel and card-removal messages, its enabled and full feature lists, printing, and
 * check handling.
 */
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Interfaces
{
    internal interface ICommand
    {
        string Name { get; }
        string Step { get; }
        void Process(AgentResponse message);
        void ProcessLocalMode(LocalMode msg);
        void Cancel(AgentResponse message);
        void HandleCardRemove(AgentResponse message);
        string[] EnabledFeatures { get; }
        string[] AllFeatures { get; }
        void Print(string[] receiptLines);
        void ProcessCheck(CheckInfo checkInfo);
    }
}
