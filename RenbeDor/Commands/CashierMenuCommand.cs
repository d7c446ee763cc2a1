/*
 * Entering the cashier menu unlocks and clears any selected check, then falls back to the base
 * handling. Cancelling with exactly one enabled feature leaves the menu altogether: it finishes
 * the admin session when auto-login is PROMPT_NEVER, or otherwise clears the stored auto-login
 * object and goes to "Service".
 */
using System.Dynamic;
using RenbeDor.Common;
using RenbeDor;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Common.Enum;

namespace RenbeDor.Commands
{
    class CashierMenuCommand : BaseCommand
    {

        public CashierMenuCommand(string name, string step, Interfaces.ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }

        public override void Process(AgentResponse message)
        {
            // The selected check is released at the POS and cleared on every entry to the menu, so
            // a later payment must choose a check again.
            var check = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("SelectedCheck");
            if (check != null)
            {
                UnLockCheck(check);
            }
            Worker.SetSessionObject("SelectedCheck", null);

            base.Process(message);

        }

        public override void Cancel(AgentResponse message)
        {



            // With any other number of enabled features, cancel uses the base behaviour unchanged.
            if (this.EnabledFeatures.Length == 1)
            {
                if (Worker.AutoLogin == AutoLoginType.PROMPT_NEVER)
                {
                    // FINISH
                    Worker.AdminFinish();
                }
                else
                {
                    //SERVICE
                    Worker.SetSessionObject("AutoLogin", null);
                    Worker.NavigateToCommand("Service");
                }
            }
            else
            {

                base.Cancel(message);
            }

        }

    }
}
