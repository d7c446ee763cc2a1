/*
 * Lets the terminal user pick one of the enabled change-amount features. With no incoming message
 * it either runs the only enabled feature at once or sends a numbered menu query as JSON. The
 * host's reply comes back as a NetsHostResponse, and the chosen entry is run through the worker.
 * Local-mode results and cancelling decide which screen follows, and both can lead back to
 * Payment.
 */
using System;
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    internal class ChangeAmountCommand : BaseCommand
    {
        public ChangeAmountCommand(string name, string step, ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }


        /// <summary>
        /// A null message is the entry call and opens the selection. Message types other than the
        /// two handled here are ignored.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                ShowEnabledFeatures();
            }
            else
            {
                switch (message.Type)
                {
                    case MessageType.NetsHostResponse:
                        // The reply JSON is read from the response data and checked in
                        // ExecuteSelectedCommand against the query that ShowEnabledFeatures sent.
                        var deviceAttr = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ExecuteSelectedCommand(deviceAttr, message);
                        break;
                    case MessageType.LocalMode:
                        ProcessLocalMode(message.Dfs13LocalMode);
                        break;
                }
            }        
        }

        public override void Cancel(AgentResponse message)
        {
            // With exactly one configured feature the menu was skipped on entry, so cancelling
            // goes straight to Payment instead of through the base cancel.
            if (Worker.GetCommandConfig("ChangeAmount").Settings.Features.Count == 1)
            {
                Worker.NavigateToCommand("Payment", null);
            }
            else
            {
                base.Cancel(message);
            }
        }

        public override void ProcessLocalMode(LocalMode msg)
        {
            // Any other result leaves the worker state and the card-removal screen unchanged.
            if (msg.Result == 2)
            {
               Worker.State =TerminalState.T1PaymentResult;
               Worker.CardRemoveToScreen = "Payment";
            }
            
        }

        private void ExecuteSelectedCommand(DeviceAttribute message, AgentResponse agentMsg)
        {
            // First throws if the reply has no results. Only a reply whose Type, Action and result
            // Id equal the 999, 998 and 1 of the menu query runs a command; any other reply is
            // dropped.
            var resultItem = message.Da.T2Ra.Results.First();
            if (message.Da.Type == 999 && message.Da.Action == 998 && resultItem.Id == 1)
            {
                // Menu numbers start at 1, so a reply of "2" selects EnabledFeatures[1], as the
                // options are sent in EnabledFeatures order.
                var enabledCommand = EnabledFeatures[int.Parse(resultItem.Value) - 1];
                Worker.ExecuteCommand(enabledCommand, null);
            }
        }

        private void ShowEnabledFeatures()
        {
            // With no enabled feature nothing is sent and the state stays as it is.
            if (EnabledFeatures.Length == 0)
            {
                return;
            }

            if (EnabledFeatures.Length == 1)
            {
                // The feature name is matched to a script command key ignoring case, and the key
                // as stored in the script is what gets executed.
                var cmd = Script.Commands.Where(x => x.Key.Equals(EnabledFeatures[0], StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                Worker.ExecuteCommand(cmd.Key, null);
                Worker.State = TerminalState.T1Processing;
                return;
            }
            var param = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = 999,
                    Action = 998,
                    Ra2T = new Ra2TDefinition()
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
                                Title =
                                    GetTranslatedMessage(
                                        this.Script.Commands[this.Name].Settings.Messages),
                                Options = EnabledFeatures.SelectMany(featureName =>
                                        this.Script.Commands.Where(x =>
                                            featureName.Equals(x.Key, StringComparison.InvariantCultureIgnoreCase)))
                                    .Select(x =>
                                        GetTranslatedMessage(x.Value.Settings.Messages)).ToArray()
                            }
                        }
                    }
                }
            };

            // The state is set to processing before the query is sent.
            Worker.State =TerminalState.T1Processing;
                Worker.SendJson(param);
        }
    }
}
