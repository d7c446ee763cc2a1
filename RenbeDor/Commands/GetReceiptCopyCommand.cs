/*
 * Requests a copy of the last transaction receipt. Entry with a null message sets the worker's
 * state, then sends an XML admin reprint command built from the terminal id and the shared ECR id.
 * A later TERMINAL_READY message returns control to the Init step, local-mode messages go to the
 * base handler, and other types are ignored.
 */
using System;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    internal class GetReceiptCopyCommand : BaseCommand
    {
        public GetReceiptCopyCommand(string name, string step, ITerminalWorker worker, RenbeDor.Models.Script script) : base(name, step, worker, script)
        {
        }

        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                SendLastTransactionReceiptReq();
                return;
            }
            
            switch (message.Type)
            {
                case MessageType.TERMINAL_READY:
                    ProcessTerminalReady();
                    break;

                case MessageType.LOCAL_MODE:
                    base.ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
            
        }

        private void SendLastTransactionReceiptReq()
        {
            Worker.State = TerminalState.ADMIN_SEND_RECEIPT_COPY;
            Worker.SendXml(Util.GenerateAdminCommand(Worker.TerminalId, OnePayAtTable.Instance.EcrId, CommandCode.ADMIN_REPRINT_LAST_RECEIPT));
        }
  
        
        private void ProcessTerminalReady()
        {
            Worker.NavigateToCommand(Constants.Init, null);
        }

    }
}
