/*
 * Lets the operator pick a currency code from a list of options set in the script, then saves the
 * choice. Process is first called with no message, which sends the list to the terminal. Each
 * later reply goes through Process as well: a JSON reply that answers the list stores the chosen
 * option's value under "CurrencyCode" in OnePayAtTable settings and moves to BusinessSite. A
 * local-mode reply with result 2 instead sets the state back to the previous one.
 */
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    class CurrencyCodeCommand : BaseCommand
    {
        public CurrencyCodeCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// A null message starts the command, so the list is shown rather than a reply being
        /// handled; message types other than DfsJson and LocalJson are ignored.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                DisplayListofCurrencyCode();
                return;
            }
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

        /// <summary>
        /// Only the first result is read, and only when Type and Action match the 999/998 pair that
        /// DisplayListofCurrencyCode sends; a reply with no results is dropped.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();

                if (msg.Da.Type == 999 && msg.Da.Action == 998)
                {
                    // The reply value is a 1-based position in the shown list, so "2" picks
                    // Options[1]; non-numeric text makes int.Parse throw, and 0 or a number above
                    // the option count is outside the list.
                    var msgSelectedOption = Script.Commands[Name].Settings.Options[int.Parse(result.Value) - 1].Value;
                    OnePayAtTable.Instance.SetSettingsObject("CurrencyCode", msgSelectedOption);
                    Worker.NavigateToCommand("BusinessSite");
                }
            }
        }

        private void DisplayListofCurrencyCode()
        {
            // Title and options are translated from this command's script settings, and the
            // options keep their script order, which the 1-based index in ProcessJson relies on.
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
