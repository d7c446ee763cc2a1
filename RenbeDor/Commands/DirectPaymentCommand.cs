/*
 * Shows the terminal a menu of the features enabled for this command and runs the one the user
 * picks. A null message builds the menu, or runs the feature directly when only one is enabled. A
 * JsonReceived reply is mapped back from option number to feature name and handed to the worker.
 * Local mode result 2 sets the terminal to wait for card removal.
 */
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using System;
using System.Linq;

namespace RenbeDor.Commands
{
    class DirectPaymentCommand : BaseCommand
    {
        public DirectPaymentCommand(string name, string step, ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }
        /// <summary>
        /// Only JsonReceived and LocalMode messages are handled; other types are ignored.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                ShowEnabledFeatures();
                return;
            }

            switch (message.Type)
            {
                case MessageType.JsonReceived:
                    var proquesMsg = Util.GetJsonObject<Models.Messages.DeviceAttribute>(message.Dfs13JsonReceived);
                    ExecuteSelectedCommand(proquesMsg, message);
                    break;
                case MessageType.LocalMode:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }

        /// <summary>
        /// Results other than 2 are ignored.
        /// </summary>
        public override void ProcessLocalMode(Models.LocalMode msg)
        {
            // Change the state to detected card if Self-Service card is detected
            // Self-Service card message comes prior to json message
            if (msg.Result == 2)
            {
                Worker.State = TerminalState.StandBy_WaitingCardRemove;
                Worker.CardRemoveToScreen = "Payment";
                return;
            }
        }

        /// <summary>
        /// Acts only on the menu reply with Type 999, Action 998 and first result id 1. The value
        /// is a 1-based option number: "2" with three enabled features runs EnabledFeatures[1], and
        /// non-numeric or out-of-range values are ignored.
        /// </summary>
        private void ExecuteSelectedCommand(Models.Messages.DeviceAttribute message, AgentResponse agentMsg)
        {
            var resultItem = message.Da.T2Ra.Results.First();
            if (message.Da.Type == 999 && message.Da.Action == 998)
            {
                if (resultItem.Id == 1)
                {
                    int selection;
                    if (int.TryParse(resultItem.Value, out selection) && selection >= 1 && selection <= EnabledFeatures.Length)
                    {
                        var command = EnabledFeatures[selection - 1];
                        Worker.ExecuteCommand(command, agentMsg);
                    }
                }
            }
        }

        private void ShowEnabledFeatures()
        {
            // With no enabled features nothing is sent; with one, its command runs at once and no
            // menu is shown.
            if (EnabledFeatures.Length == 0)
            {
                return;
            }

            Models.Messages.DeviceAttribute command;

            if (EnabledFeatures.Length == 1)
            {
                // The feature name is matched to a script command key ignoring case, and the
                // matched key, not the feature name, is executed.
                var myCmd = Script.Commands.Where(x => x.Key.Equals(EnabledFeatures[0], StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                Worker.ExecuteCommand(myCmd.Key, null);
                return;
            }

            command = new Models.Messages.DeviceAttribute()
            {
                Da = new Models.Messages.DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 999,
                    Action = 998,
                    Ra2T = new Models.Messages.Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new[]
                        {
                                    new Models.Messages.Query
                                    {
                                        // Options are built in EnabledFeatures order from the
                                        // translated messages of matching script commands, so
                                        // option n is the n-th enabled feature when every feature
                                        // has a matching command.
                                        Id = 1,
                                        Time = 0,
                                        Numbering = 1,
                                        Mode = 6,
                                        Target = 1,
                                        Title = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                        Options = EnabledFeatures
                                            .SelectMany(featureName => Script.Commands.Where(x => featureName.Equals(x.Key, StringComparison.InvariantCultureIgnoreCase)))
                                            .Select(x => GetTranslatedMessage(x.Value.Settings.Messages)).ToArray()
                                    }
                        }
                    }
                }
            };
            Worker.State = TerminalState.AgentProcessing;
            Worker.SendJson(command);
        }
    }
}
