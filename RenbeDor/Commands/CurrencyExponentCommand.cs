/*
 * Lets the operator pick a currency exponent from a list of options set in the script, then saves
 * it as an integer. Process called with no message sends the list to the terminal. Each reply also
 * goes through Process: a 999/998 JSON reply picks an option by its 1-based number, stores the
 * parsed value under "CurrencyExponent" in OnePayAtTable settings and moves to BusinessSite. A
 * 998/3 reply whose first result has Id 22 sends the list again. A local-mode result of 2 sets the
 * state back to the previous one.
 */
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    class CurrencyExponentCommand : BaseCommand
    {
        public CurrencyExponentCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        public override void Process(AgentResponse message)
        {
            // A null message starts the command, so the list is shown rather than a reply being
            // handled.
            if (message == null)
            {
                var salesPoint = Worker.SalesPoint.ToString();
                DisplayListofExponent(salesPoint);
                return;
            }
            // Message types other than DfsJson and LocalJson leave the command unchanged.
            switch (message.Type)
            {
                case Models.MessageType.DfsJson:
                    var msg = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    ProcessJson(msg);
                    break;
                case Models.MessageType.LocalJson:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }

        /// <summary>
        /// Only result 2 changes anything: the worker moves back to its previous state and
        /// CardRemoveToScreen is set to BusinessSite.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            if (msg.Result == 2)
            {
                Worker.State = TerminalState.GoingToPreviousState;
                Worker.CardRemoveToScreen = "BusinessSite";
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            // Only the first result is read, and a reply with no results is dropped; which branch
            // runs depends on the reply's Type and Action pair.
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();
                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    // In a 998/3 reply, only a result with Id 22 sends the list again; any other
                    // Id changes nothing.
                    if (result.Id == 22)
                    {
                        DisplayListofExponent(result.Value);
                        return;
                    }
                }
                else if (msg.Da.Type == 999 && msg.Da.Action == 998)
                {
                    // The reply value is a 1-based position in the list, so "3" picks Options[2];
                    // non-numeric text makes int.Parse throw.
                    var msgSelectedOption = Script.Commands[Name].Settings.Options[int.Parse(result.Value) - 1].Value;
                    // The option's Value must itself be integer text, because it is parsed again
                    // and stored as an int: an option Value of "2" is saved as the number 2.
                    OnePayAtTable.Instance.SetSettingsObject("CurrencyExponent", int.Parse(msgSelectedOption));
                    Worker.NavigateToCommand("BusinessSite");
                }
            }
        }

        private void DisplayListofExponent(string salesPoint)
        {
            // The query's title and options come translated from this command's script settings,
            // in script order, which the answer index in ProcessJson depends on.
            var json = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 999,
                    Action = 998,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                         {
                            new Query()
                            {
                                Id = 1,
                                Time = 0,
                                Numbering = 1,
                                Mode = 6,
                                Target = 1,
                                Title =GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                Options = Script.Commands[Name].Settings.Options.Select(s=>GetTranslatedOption(s)).ToArray()
                            }
                         }
                    }
                }
            };
            Worker.State = TerminalState.OperatorHandling;
            Worker.SendJson(json);
        }
    }

}
