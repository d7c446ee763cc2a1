/*
 * Sends the exit-admin-mode command to the terminal, then disables the worker and marks it OFF.
 */
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Models;

namespace RenbeDor.Commands
{
    class AdminModeCommand : BaseCommand
    {

        public AdminModeCommand(string name, string step, Interfaces.ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {

        }

        public override void Process(AgentResponse message)
        {

            Worker.SendXml(Util.GenerateAdminCommand(Worker.TerminalId, OnePayAtTable.Instance.EcrId, (int)AdminCommand.ExitAdminMode));

            // The worker is switched off only after the send, so the exit command goes out while
            // it is still enabled.
            Worker.Enabled = false;
            Worker.State = RenbeDor.Models.TerminalState.OFF;

        }



    }
}
