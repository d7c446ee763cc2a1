using System.Collections.Generic;
using RenbeDor.Common;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Commands
{
    /// <summary>
    /// The terminal-message half of LoyaltyPaymentCommand, after its twins in the sibling
    /// commands: print text as CardPaymentCommand keeps it, terminal ready as PreCheckCommand
    /// leaves.
    /// </summary>
    internal partial class LoyaltyPaymentCommand
    {
        /// <summary>
        /// Collects the printed lines in the session, where the local-mode handlers read them.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {
            var list = Worker.GetSessionObject<IList<string>>(Constants.PrintMessage) ?? new List<string>();
            list.Add(msg.Text);
            Worker.SetSessionObject(Constants.PrintMessage, list);
        }

        /// <summary>
        /// The terminal is ready again: back to the payment menu of the selected check, or to the
        /// cashier menu without one.
        /// </summary>
        private void ProcessTerminalReady()
        {
            var check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            Worker.NavigateToCommand(check == null ? Constants.CashierMenu : Constants.Payment);
        }
    }
}
