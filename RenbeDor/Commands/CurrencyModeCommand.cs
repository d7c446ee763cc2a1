/*
 * Lets the operator pick a currency mode from a list of options set in the script, then saves it
 * as an integer. Process called with no message sends the list to the terminal. A JSON reply that
 * answers that list stores the parsed option value under "CurrencyMode" in OnePayAtTable settings
 * and moves to BusinessSite. A local-mode reply with result 2 sets the state back to the previous
 * one.
 */
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    class CurrencyModeCommand : BaseCommand
    {
        public CurrencyModeCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// A null message starts the command; message types other than DfsJson and LocalJson are
        /// ignored.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                DisplayListofCurrencyMode();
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

        private void ProcessJson(DeviceAttribute msg)
        {
            // Only the first result is read, and only when Type and Action match the 999/998 pair
            // sent by DisplayListofCurrencyMode.
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();

                if (msg.Da.Type == 999 && msg.Da.Action == 998)
                {
                    // The reply value is a 1-based position in the list, so "1" picks Options[0];
                    // 0 or a number above the option count is outside the list.
                    var msgSelectedOption = Script.Commands[Name].Settings.Options[int.Parse(result.Value) - 1].Value;
                    // The option's Value is parsed a second time, so it must be integer text;
                    // non-numeric text makes int.Parse throw before anything is stored.
                    OnePayAtTable.Instance.SetSettingsObject("CurrencyMode", int.Parse(msgSelectedOption));

                    Worker.NavigateToCommand("BusinessSite");
                }
            }
        }

        private void DisplayListofCurrencyMode()
        {
            // The title and options are translated from this command's script settings, and their
            // order must match what ProcessJson indexes into.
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
