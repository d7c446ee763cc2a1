/*
 * Drives the terminal's first menu. With no incoming message it passes any check still selected in
 * the session to UnLockCheck and sends the terminal the list of enabled features. When the
 * terminal answers, it runs the chosen feature's command. Replies arrive as XML-typed messages
 * that carry JSON, which is parsed into a DeviceAttribute; local-mode messages go to the base
 * class. Cancelling sends the admin command that exits admin mode.
 */
using System;
using System.Linq;
using RenbeDor.Models;
using RenbeDor.Interfaces;
using RenbeDor.Common;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    internal class InitCommand : BaseCommand
    {
        public InitCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        { }

        public override void Process(AgentResponse message)
        {
            // A null message means the command is being entered rather than answered, so the menu
            // is built here.
            if (message == null)
            {
                var check = this.Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("SelectedCheck");
                if (check != null)
                {
                    UnLockCheck(check);
                }
                ShowEnabledFeatures();
                return;
            }

            switch (message.Type)
            {
                case MessageType.Xml:
                    DeviceAttribute jsonReceived = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    this.ProcessJson(jsonReceived);
                    break;
                case MessageType.LocalMode:
                    base.ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }

        public override void Cancel(AgentResponse message)
        {
            Worker.State = TerminalState.SendingDisplayCommand;
            Worker.SendXml(Util.GenerateAdminCommand(Worker.TerminalId, OnePayAtTable.Instance.EcrId, (int)Common.Enum.AdminCommand.ExitAdminMode));
        }

        private void ShowEnabledFeatures()
        {
            // With no enabled features nothing is sent and the terminal state is left unchanged.
            if (EnabledFeatures.Length == 0)
            { return; }
            Worker.State = TerminalState.SendingDisplayCommand;
            // The title comes from this command's own script messages. Each option label comes
            // from the script command whose key equals the feature name, ignoring case, so the
            // option order follows EnabledFeatures.
            Worker.SendXml(Util.GenerateInitCommand(Worker.TerminalId, OnePayAtTable.Instance.EcrId,
                                                GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                                EnabledFeatures.SelectMany(featureName => Script.Commands.Where(x => featureName.Equals(x.Key, StringComparison.InvariantCultureIgnoreCase)))
                                                .Select(x => GetTranslatedMessage(x.Value.Settings.Messages)).ToArray()));
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da.T2Ra != null
                && msg.Da.T2Ra.Results != null
                && msg.Da.T2Ra.Results.Any())
            {
                // Only the first result is read. Type, action and id must all be 999 for the reply
                // to count as a menu choice; any other reply is ignored.
                var qryResult = msg.Da.T2Ra.Results.First();
                if (msg.Da.Type == 999 && msg.Da.Action == 999)
                {
                    if (qryResult.Id == 999)
                    {
                        // The reply is a 1-based choice, so "1" selects EnabledFeatures[0], the
                        // order the options are shown in.
                        string selectedCmd = EnabledFeatures[int.Parse(qryResult.Value) - 1];
                        Worker.ExecuteCommand(selectedCmd);
                        return;
                    }
                }

            }
        }
    }
}
