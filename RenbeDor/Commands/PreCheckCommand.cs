/*
 * Shows the pre-bill for the selected check. On first entry it asks the POS server for the ECR
 * receipt and sends it to the terminal, and the terminal's replies then decide where the flow
 * goes. A key press re-sends a freshly fetched receipt, and a cancel entry returns to the cashier
 * menu. A reply with no results or a terminal-ready message moves on to payment, to the
 * refund/reversal step, or to the cashier menu. All steps read the selected check and cashier id
 * from the Worker session, and GetECRReceipt is the only place that calls the server.
 */
using System;
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Commands
{
    internal class PreCheckCommand : BaseCommand
    {
        public PreCheckCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker,script)
        {  
        }

        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                // ProcessPrintText is set before the receipt is requested and sent.
                Worker.State = TerminalState.ProcessPrintText;

                //get ECRReceipt from server
                var msg = GetECRReceipt();
                // The server request runs first and the connection is checked afterwards. When the
                // connection is down, the selected check is cleared, so ProcessTerminalReady and
                // the payment steps find no check and go to the cashier menu.
                if (!Worker.PosClient.IsServerConnected)
                {
                    Worker.SetSessionObject(Constants.SelectedCheck, null);
                    ShowConnectionError();
                    return;
                }
                // msg is null here when GetECRReceipt found no cashier id or no check.
                Worker.SendJson(msg);

                return;
            }

            // Message types not listed are ignored.
            switch (message.Type)
            {
                case MessageType.ProcessMsV2_JSON:
                    var info = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    ProcessJson(info);
                    break;
                case MessageType.ProcessMsV2_TerminalReady:
                    ProcessTerminalReady();
                    break;
                case MessageType.ProcessMsV2_LocalMode:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }


        public override void ProcessLocalMode(LocalMode msg)
        {
            switch (msg.Result)
            {
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.CardRemoveFromReader;
                    // After card removal this step goes to Payment rather than to the cashier
                    // menu.
                    Worker.CardRemoveToScreen = Constants.Payment;
                    break;
            }
        }
        private void ProcessJson(DeviceAttribute msg)
        {
            var check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);

            if (msg.Da == null)
            {
                return;
            }
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();


                // A key press fetches the receipt from the server again and re-sends it, without a
                // connection check.
                if ((msg.Da.Type == (int)DaTypes.STC_TYPE_KEYS && msg.Da.Action == (int)InputActions.CM_ANY_KEY))
                {
                    var checkPreview = GetECRReceipt();

                    Worker.State = TerminalState.ProcessPrintText;
                    Worker.SendJson(checkPreview);


                    return;
                }


                if ((msg.Da.Type == (int)DaTypes.STC_TYPE_ECR_INPUT && msg.Da.Action == (int)EcrInputActions.VT_INP_ALPHANUM))
                {
                    //return to cashier menu
                    if (result.Id == (int)MenuInput.Cancel)
                    {
                        Worker.NavigateToCommand(Constants.CashierMenu);
                        return;
                    }
                    return;
                }

            }
            else 
            {
                
                // A reply with no results leaves the pre-bill. A selected check goes to the
                // refund/reversal step or to payment by its transaction type, as in
                // ProcessTerminalReady.
                Worker.NavigateToCommand(check == null ?   Constants.CashierMenu : check.TransactionType == "Refund" ? Constants.PaymentNegative : Constants.Payment);
                return;
            }
            
        }

        private void ProcessTerminalReady()
        {
            var check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            // TransactionType is compared as exact, case-sensitive text, so only "Refund" routes
            // to PaymentNegative.
            if (check != null && check.TransactionType == "Refund")
            {
                Worker.NavigateToCommand(Constants.PaymentNegative);
                return;
            }
            Worker.NavigateToCommand(check == null ? Constants.CashierMenu : Constants.Payment);
        }
        /// <summary>
        /// Make a request to get ECR receipt details
        /// </summary>
        private PrintMsg GetECRReceipt()
        {
            CheckInfo check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);

            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId) || check == null)
            {
                // Returns null without a cashier id or a check. A missing sales point is not
                // checked.
                return null;
            }
            var salesPoint =  Worker.SalesPoint.ToString();
            var sessionId = Worker.GetSessionObject<string>(Constants.SessionId);
            
            // Passes null as the last argument and returns whatever PosClient.GetPreCheck gives.
            return Worker.PosClient.GetPreCheck(cashierId, salesPoint, Worker.TerminalId, check.Id, sessionId, null);


        }
    }
}
