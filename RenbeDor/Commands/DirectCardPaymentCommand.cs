/*
 * Runs the card payment of a check on a pay-at-table terminal as a state machine kept in the
 * worker's PaymentSteps and TransactionStates, with the check and its progress held in session
 * objects such as SelectedCheck, LoyaltyCheck, PrintMessage, AmountPaid, LastTrasNxtInfo,
 * SelectedCheckPrintData and LastCheckPaid. Process is the entry point: a null message re-enters
 * from the current state, and terminal messages are routed by type to the handlers. A normal run
 * goes card info request, then the card info reply and a POS amount change, then StartCardPayment,
 * then PrintText receipts, then a LocalMode result booked with PosClient.Pay, then TerminalReady
 * printing the receipt and moving on. The loyalty path repeats this shape: ProcessLoyaltyPayment
 * asks the POS for a loyalty amount, a DisplayText queues the card transfer, and the loyalty
 * LocalMode books it. Each handler reads the state the previous one left, so the order of these
 * messages matters.
 */
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using RenbeDor.Models.Messages;
using System.Collections.Generic;
using System.Linq;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Card payment command with no fields of its own; everything it knows between messages lives
    /// in the worker's states and session objects, so any change to a state value must keep the
    /// handlers that later read it in step.
    /// </summary>
    class DirectCardPaymentCommand : BaseCommand
    {
        /// <summary>
        /// Passes every argument to the base command and adds no setup.
        /// </summary>
        public DirectCardPaymentCommand(string name, string step, ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {

        }
        /// <summary>
        /// Sets the terminal state to ProcessingPayment on every call, including the null re-entry
        /// used by ProcessJson. Message types not named in the switch only get that state change
        /// and the log line.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            // Set before logging so the log line records the new terminal state.
            Worker.State = TerminalState.ProcessingPayment;
            // A null message logs an empty type.
            Worker.LogCommandActivity("DirectCardPaymentCommand", "Process", message?.Type.ToString() ?? "", ", State--" + Worker.State + ", PaymentSteps--" + Worker.PaymentSteps + ", TransactionState--" + Worker.TransactionStates + ", Message--" + message);
            if (message == null)
            {
                // Read before the branches; the loyalty branch swaps it for the LoyaltyCheck
                // object.
                CheckInfo selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
                // First pass of a payment request: ask for card info and move to CardInfo, so that
                // the SecondQueueResponse answering it is parsed as a CardInfoMsg and not as a
                // DeviceAttribute.
                if (Worker.PaymentSteps == PaymentSteps.PaymentRequest && Worker.TransactionStates == TransactionStates.initial)
                {
                    GetCardInfo();
                    Worker.TransactionStates = TransactionStates.CardInfo;
                    return;
                }
                else if (Worker.PaymentSteps == PaymentSteps.CardPayment && (Worker.TransactionStates == TransactionStates.initial || Worker.TransactionStates == TransactionStates.RestartPayment))
                {
                    // Both accepted states are folded into RestartPayment before the test below,
                    // so that test always holds when this branch runs.
                    Worker.TransactionStates = TransactionStates.RestartPayment;
                    if (Worker.TransactionStates == TransactionStates.RestartPayment)
                    {
                        // A non-numeric PaymentDue throws here.
                        if (selectedCheck != null && int.Parse(selectedCheck.PaymentDue) > 0)
                        {
                            // StartCardPayment stores the amount as AmountPaid and sends the
                            // payment request; for example PaymentDue "1250" gives AmountPaid
                            // 1250.
                            StartCardPayment(selectedCheck.PaymentDue);
                        }
                        else
                        {
                            // An amount not above 0 leaves as an incorrect amount does.
                            Worker.NavigateToCommand(Worker.GetSessionObject<bool>("FreeSale") ? "FreeSale" : selectedCheck == null ? "CashierMenu" : "Payment");
                        }
                    }
                }
                else if (Worker.TransactionStates == TransactionStates.LaunchLoyaltyPayment)
                {
                   // LoyaltyCheck is the check ProcessLocalMode stored after the card payment
                   // settled the full amount.
                   selectedCheck =  Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
                    ProcessLoyaltyPayment(selectedCheck);
                }
                // A null message in any other state makes no change beyond the terminal state.
                return;
            }
            switch (message.Type)
            {

                // The loyalty handler is used only while the loyalty step is waiting on the card
                // transfer that ProcessDisplayText queued; every other LocalMode is booked as a
                // card payment.
                case MessageType.LocalMode:
                    if (Worker.PaymentSteps == PaymentSteps.LoyaltyPayment && Worker.TransactionStates == TransactionStates.CardTransferingProgress)
                    {
                        ProcessLoyaltyLocalMode(message.Dfs13LocalMode);
                    }
                    else
                    {
                        ProcessLocalMode(message.Dfs13LocalMode);
                    }
                    return;

                // TerminalReady drives the steps after a payment: printing, loyalty launch, error
                // display and navigation.
                case MessageType.TerminalReady:
                    ProcessTerminalReady();
                    return;

                // Only acts during a loyalty payment; break and return end the method the same way
                // here.
                case MessageType.DisplayText:
                    ProcessDisplayText();
                    break;

                // A JSON reply whose meaning depends on the state at the moment it arrives.
                case MessageType.SecondQueueResponse:
                    if (Worker.PaymentSteps == PaymentSteps.PaymentRequest && Worker.TransactionStates == TransactionStates.initial)
                    {
                        GetCardInfo();
                        Worker.TransactionStates = TransactionStates.CardInfo;
                        return;
                    }
                    else if (Worker.TransactionStates == TransactionStates.CardInfo)
                    {
                        // Only while the state is CardInfo is the reply read as card data.
                        CardInfoMsg jsonMessage = Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                        ProcessJson(jsonMessage);
                    }
                    else
                    {
                        // In every other state the reply is read as device attributes, which carry
                        // user input results.
                        DeviceAttribute jsonMessage = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ProcessJson(jsonMessage);
                    }
                    return;

                // Receipt text is collected until the LocalMode result uses it.
                case MessageType.PrintText:
                    ProcessPrintText(message.Dfs13PrintText);
                    break;
            }
        }
        /// <summary>
        /// Acts only in ProccessingLoyaltyPayment, the state ProcessLoyaltyPayment sets after
        /// starting the loyalty payment. Clearing LoyaltyStatus and moving to
        /// CardTransferingProgress means a later DisplayText does not queue the card transfer a
        /// second time, and it makes the next LocalMode go to the loyalty handler.
        /// </summary>
        private void ProcessDisplayText()
        {
            if (Worker.TransactionStates == TransactionStates.ProccessingLoyaltyPayment)
            {
                LoyaltyRequestStatus loyaltyRequestStatus  = Worker.GetSessionObject<LoyaltyRequestStatus>("LoyaltyStatus");
                // The BAN comes from the status ProcessLoyaltyPayment stored under LoyaltyStatus.
                QueueTransferCardData(loyaltyRequestStatus.BAN, "0000");
                Worker.SetSessionObject("LoyaltyStatus", null);
                Worker.TransactionStates = TransactionStates.CardTransferingProgress;
            }
        }
        /// <summary>
        /// Appends in arrival order, which the LocalMode handlers rely on: with two entries the
        /// first is the merchant receipt and the second the customer receipt; with one entry it is
        /// the customer receipt. Entries after the second are not read.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {
            IList<string> messages= Worker.GetSessionObject<IList<string>>("PrintMessage") ?? new List<string>();
            messages.Add(msg.Text);
            Worker.SetSessionObject("PrintMessage", messages);

        }
        /// <summary>
        /// The order of the tests matters: receipt states first, then loyalty launch, then the two
        /// error states, then completion, failure and navigation, which also use SelectedCheck.
        /// Each branch leaves a new state, so successive TerminalReady messages walk the
        /// transaction forward one step at a time.
        /// </summary>
        private void ProcessTerminalReady()
        {
            PrintMsg printMsg = Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");
            CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
            // The three receipt states share one print step. The print data is sent once and then
            // cleared, so a repeated TerminalReady does not print it again.
            if (Worker.TransactionStates == TransactionStates.PrintReceipt || Worker.TransactionStates == TransactionStates.ReceiptCreationSuccess || Worker.TransactionStates == TransactionStates.PrintLoyaltyReceipt)
            {
                if (printMsg != null)
                {
                    Worker.SendJson(printMsg);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }
                // After printing, ReceiptCreationSuccess moves to CompleteTransaction and
                // PrintLoyaltyReceipt to LoyaltyPaymentSucess. PrintReceipt moves to the loyalty
                // launch when loyalty is enabled, otherwise to LoyaltyPaymentSucess.
                if (Worker.TransactionStates == TransactionStates.ReceiptCreationSuccess)
                {
                    Worker.TransactionStates = TransactionStates.CompleteTransaction;
                    return;
                }
                else if (Worker.TransactionStates == TransactionStates.PrintLoyaltyReceipt)
                {
                    Worker.TransactionStates = TransactionStates.LoyaltyPaymentSucess;
                    return;
                }
                else if (IsLoyaltyEnabled)
                {
                    Worker.PaymentSteps = PaymentSteps.LoyaltyPayment;
                    Worker.TransactionStates = TransactionStates.LaunchLoyaltyPayment;
                    return;
                }
                Worker.TransactionStates = TransactionStates.LoyaltyPaymentSucess;
                return;
            }
            else if (Worker.TransactionStates == TransactionStates.LaunchLoyaltyPayment && loyaltyCheckInfo != null && loyaltyCheckInfo.loyaltyInfo != null)
            {
                ProcessLoyaltyPayment(loyaltyCheckInfo);
                return;
            }
            else if(Worker.TransactionStates == TransactionStates.InvalidCurrency)
            {

                ShowInvalidCurrency();
                // After the message, the card step returns to initial and any other step returns
                // to LaunchLoyaltyPayment, so the next TerminalReady retries the loyalty launch.
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CardPayment ? TransactionStates.initial : TransactionStates.LaunchLoyaltyPayment;
                return;
            }
            else if (Worker.TransactionStates == TransactionStates.ConnectionError)
            {
                ShowConnectionError();
                // Same reset rule as for an invalid currency.
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CardPayment ? TransactionStates.initial : TransactionStates.LaunchLoyaltyPayment;
                return;
            }
            // ProcessLocalMode clears SelectedCheck after a full payment, so after a paid check
            // this is null and the tail branches navigate away.
            CheckInfo selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            if (Worker.TransactionStates == TransactionStates.CompleteTransaction)
            {
                // Goes back to Payment while a check is still selected, otherwise to CashierMenu;
                // LaunchMenu matches none of the states tested before this point.
                Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                Worker.TransactionStates = TransactionStates.LaunchMenu;
                return;
            }
            else if (Worker.TransactionStates == TransactionStates.paymentFailed)
            {
                // The payment failed state shows the BILL_ALREADY_PAYED status and then applies
                // the same reset rule as the error states.
                ShowPaymentStatus((int)Common.Enum.StatusMessagesId.BILL_ALREADY_PAYED);
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CardPayment ? TransactionStates.initial : TransactionStates.LaunchLoyaltyPayment;
                return;
            }
            else if (selectedCheck == null || Worker.TransactionStates == TransactionStates.LoyaltyPaymentSucess)
            {

                // AdminFinish is called only when no check is selected, the cashier menu has
                // exactly one feature and the sales point check count is 2 or less; for example a
                // count of "3" navigates instead. The count must be a numeric string, because
                // int.Parse throws otherwise.
                string salesPointCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
                ScriptCommand menuCommand = Worker.GetCommandConfig("CashierMenu");
                if (selectedCheck == null && menuCommand.Settings.Features.Count == 1 && int.Parse(salesPointCheckCount) <= 2)
                {
                    if (Worker.AutoLogin == Common.Enum.AutoLoginType.REMEMBER_ME)
                    {
                        // With REMEMBER_ME the stored AutoLogin session object is cleared before
                        // finishing.
                        Worker.SetSessionObject("AutoLogin", null);
                    }
                    Worker.AdminFinish();
                }
                else if (Worker.GetSessionObject<bool>("FreeSale"))
                {
                    Worker.NavigateToCommand("FreeSale");
                }
                else
                {
                    Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                }
            }
            else
            {
                // Any other state with a check still selected shows the BILL_ALREADY_PAYED status
                // and leaves the state as it is.
                ShowPaymentStatus((int)Common.Enum.StatusMessagesId.BILL_ALREADY_PAYED);
            }
        }

        /// <summary>
        /// Books the card result with the POS. Result 1 returns before anything changes, Result 2
        /// is a decline, and any other result goes to PosClient.Pay. On a full payment the check
        /// moves from SelectedCheck to LoyaltyCheck and LastCheckPaid; on a failure it is kept in
        /// LastTrasNxtInfo.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            if(msg.Result == 1)
            {
                return;
            }
            // Set before the early returns below, so a missing check, cashier or amount leaves the
            // state at ProccessingPayment.
            Worker.TransactionStates = TransactionStates.ProccessingPayment;
            IList<string> printMessages = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string merchantReceipt = null;
            string customerReceipt = null;
            // For example ["M", "C"] gives merchant "M" and customer "C"; ["C"] gives customer "C"
            // and no merchant receipt.
            if (printMessages != null && printMessages.Count > 0)
            {
                if (printMessages.Count == 1)
                {
                    customerReceipt = printMessages[0];
                }
                else
                {
                    merchantReceipt = printMessages[0];
                    customerReceipt = printMessages[1];
                }
            }
            // Cleared before any return so these receipts cannot be reused by the next
            // transaction.
            Worker.SetSessionObject("PrintMessage", null);
            CheckInfo selectedCheckInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            // LastTrasNxtInfo holds the check saved by an earlier failed booking.
            CheckInfo lastTransactionDeclinedCheck = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (selectedCheckInfo == null) { return; }
            if (msg.Result == 2)
            {
                //Declined
                Worker.SetSessionObject("LastCheckPaid", null);
                // The same check stays selected, while LastCheckPaid and LoyaltyCheck are cleared
                // so no later step treats it as paid; initial lets the card payment start again.
                Worker.SetSessionObject("SelectedCheck", selectedCheckInfo);
                Worker.SetSessionObject("LoyaltyCheck", null);
                Worker.TransactionStates = TransactionStates.initial;
                return;
            }
            // The cashier id and AmountPaid are both needed by Pay; AmountPaid is the value
            // StartCardPayment stored.
            string cashierId= Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            string salesPoint= Worker.SalesPoint.ToString();
            int paidAmount = Worker.GetSessionObject<int>("AmountPaid");
            if (paidAmount == 0)
            {
                return;
            }
            // Both branches add one, so the sequence number goes up on every booking attempt. The
            // failure paths set it back by one.
            if (lastTransactionDeclinedCheck != null && lastTransactionDeclinedCheck.Id != "0" && selectedCheckInfo.Id == lastTransactionDeclinedCheck.Id)
            {
                selectedCheckInfo.SequnceNbr = selectedCheckInfo.SequnceNbr + 1;
            }
            else
            {
                selectedCheckInfo.SequnceNbr = selectedCheckInfo.SequnceNbr+1;
            }
            
            // The free sale flag is copied to the POS client before the Pay call.
            Worker.PosClient.IsFreeSale = Worker.GetSessionObject<bool>("FreeSale");            
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            // The amount is AmountPaid as a string, and the sequence number is the one just
            // incremented. The card booking passes "1" where the loyalty booking passes "2".
            PaymentStatus paymentStatus = Worker.PosClient.Pay(cashierId, salesPoint, Worker.TerminalId, Worker.CurrencyCode, selectedCheckInfo.Id, System.Convert.ToString(paidAmount), customerReceipt, merchantReceipt, "01", "1", sessionId, msg,selectedCheckInfo.ReceiptNo, selectedCheckInfo.SequnceNbr);
            // Tested before paymentStatus is read. Clearing SelectedCheck and moving to
            // ConnectionError makes the next TerminalReady show the connection error.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.ConnectionError;
                return;
            }
            // A success counts as complete only when nothing is left due. Any other success goes
            // to paymentFailed, and the next TerminalReady shows the status.
            if (paymentStatus.Success)
            {
                if (paymentStatus.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    // A null receipt, for example when no cashier id is set, skips the
                    // PrintReceipt step and goes straight to the loyalty launch or to
                    // LoyaltyPaymentSucess.
                    PrintMsg checkReceipt = GetECRReceipt(selectedCheckInfo, paymentStatus.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", checkReceipt);
                    Worker.SetSessionObject("LoyaltyCheck", selectedCheckInfo);
                    selectedCheckInfo.LocalMode = msg;
                    Worker.SetSessionObject("LastCheckPaid", selectedCheckInfo);
                    Worker.SetSessionObject("SelectedCheck", null);
                    if (checkReceipt == null) {
                        if (IsLoyaltyEnabled) {
                            Worker.PaymentSteps = PaymentSteps.LoyaltyPayment;
                            Worker.TransactionStates = TransactionStates.LaunchLoyaltyPayment;
                        }
                        else
                        {
                            Worker.TransactionStates = TransactionStates.LoyaltyPaymentSucess;
                        }
                    }
                    else
                        Worker.TransactionStates = TransactionStates.PrintReceipt;
                    return;
                }
                else
                {
                    //Partial payment - take new payment
                    Worker.TransactionStates = TransactionStates.paymentFailed;
                }
            }
            else if (paymentStatus.RespCode == "15")
            {
                // invalid currency
                selectedCheckInfo.SequnceNbr--;
                // The saved check carries the restored number; for example SequnceNbr 4 is sent to
                // Pay as 5 and is stored as 4 again. Clearing print data and SelectedCheck leaves
                // nothing for TerminalReady to print before it shows the currency error.
                Worker.SetSessionObject("LastTrasNxtInfo", selectedCheckInfo);
                Worker.SetSessionObject("SelectedCheckPrintData", null);
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.InvalidCurrency;
                return;
            }
            else
            {
                // Unlike the invalid currency path, SelectedCheck stays set here, and
                // paymentFailed makes the next TerminalReady show the status and reset the state.
                selectedCheckInfo.SequnceNbr--;
                Worker.SetSessionObject("LastTrasNxtInfo", selectedCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.TransactionStates = TransactionStates.paymentFailed;
            }
        }

        /// <summary>
        /// Books the loyalty part in the same way as ProcessLocalMode, but it works on
        /// LoyaltyCheck, has no Result 1 early return and sets CardTransferingProgress first.
        /// Result 2, any result other than 0 or 3, and result 3 with a RejectionSource other than
        /// "0" each unlock the check and go back to LaunchLoyaltyPayment. Only result 0, or result
        /// 3 with RejectionSource "0", reaches Pay.
        /// </summary>
        public override void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            Worker.TransactionStates = TransactionStates.CardTransferingProgress;
            IList<string> printMessages = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string merchantReceipt = null;
            string customerReceipt = null;
            if (printMessages != null && printMessages.Count > 0)
            {
                if (printMessages.Count == 1)
                {
                    customerReceipt = printMessages[0];
                }
                else
                {
                    merchantReceipt = printMessages[0];
                    customerReceipt = printMessages[1];
                }
            }
            Worker.SetSessionObject("PrintMessage", null);
            CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
            CheckInfo lastTransactionDeclinedCheck = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (loyaltyCheckInfo == null) { return; }
            if (msg.Result == 2)
            {
                //Declined
                UnLockCheck(loyaltyCheckInfo);
                
                Worker.SetSessionObject("LastCheckPaid", null);
                // On a decline the loyalty check is also put back as SelectedCheck.
                Worker.SetSessionObject("SelectedCheck", loyaltyCheckInfo);
                
                Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
                Worker.TransactionStates = TransactionStates.LaunchLoyaltyPayment;
                return;
            }
            else if (msg.Result != 0 && msg.Result != 3)
            {
                // Other rejecting results unlock the check but leave SelectedCheck and
                // LoyaltyCheck as they are.
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.TransactionStates = TransactionStates.LaunchLoyaltyPayment;
                return;
            }
            else if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                UnLockCheck(loyaltyCheckInfo);

                Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
                //Payment declined and proceed with other payment modes
                Worker.TransactionStates = TransactionStates.LaunchLoyaltyPayment;
                return;
                
            }
            
            // From here on the steps match the card booking, with LoyaltyCheck in place of
            // SelectedCheck.
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            string salesPoint = Worker.SalesPoint.ToString();
            int paidAmount = Worker.GetSessionObject<int>("AmountPaid");
            if (paidAmount == 0)
            {
                return;
            }
            if (lastTransactionDeclinedCheck != null && lastTransactionDeclinedCheck.Id != "0" && loyaltyCheckInfo.Id == lastTransactionDeclinedCheck.Id)
            {
                loyaltyCheckInfo.SequnceNbr = loyaltyCheckInfo.SequnceNbr + 1;
            }
            else
            {
                loyaltyCheckInfo.SequnceNbr = loyaltyCheckInfo.SequnceNbr + 1;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            // Passes "2" where the card booking passes "1", with the loyalty check's id, receipt
            // number and incremented sequence number.
            PaymentStatus paymentStatus = Worker.PosClient.Pay(cashierId, salesPoint, Worker.TerminalId, Worker.CurrencyCode, loyaltyCheckInfo.Id, System.Convert.ToString(paidAmount), customerReceipt, merchantReceipt, "01", "2", sessionId, msg, loyaltyCheckInfo.ReceiptNo, loyaltyCheckInfo.SequnceNbr);
            if (!Worker.PosClient.IsServerConnected)
            {
                // On a lost connection SelectedCheck is cleared, but LoyaltyCheck is kept.
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.ConnectionError;
                return;
            }
            if (paymentStatus.Success)
            {
                if (paymentStatus.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    PrintMsg checkReceipt = GetECRReceipt(loyaltyCheckInfo, paymentStatus.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", checkReceipt);
                    loyaltyCheckInfo.LocalMode = msg;
                    // Clearing LoyaltyCheck after a full loyalty payment stops TerminalReady from
                    // launching loyalty again. A receipt leads to PrintLoyaltyReceipt, and no
                    // receipt leads straight to LoyaltyPaymentSucess.
                    Worker.SetSessionObject("LastCheckPaid", loyaltyCheckInfo);
                    //Loyalty payment is completed
                    Worker.SetSessionObject("LoyaltyCheck", null);
                    Worker.TransactionStates = checkReceipt != null ? TransactionStates.PrintLoyaltyReceipt : TransactionStates.LoyaltyPaymentSucess;
                    return;
                }
                else
                {
                    //Partial payment - take new payment
                    Worker.TransactionStates = TransactionStates.paymentFailed;
                }
            }
            else if (paymentStatus.RespCode == "15")
            {
                // invalid currency
                loyaltyCheckInfo.SequnceNbr--;
                // The same number restore and clearing as for a card payment with an invalid
                // currency.
                Worker.SetSessionObject("LastTrasNxtInfo", loyaltyCheckInfo);
                Worker.SetSessionObject("SelectedCheckPrintData", null);
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.InvalidCurrency;
                return;
            }
            else
            {
                loyaltyCheckInfo.SequnceNbr--;
                Worker.SetSessionObject("LastTrasNxtInfo", loyaltyCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.TransactionStates = TransactionStates.paymentFailed;
            }
        }

        /// <summary>
        /// Without a cashier id this returns and leaves the state unchanged. Otherwise it asks the
        /// POS for the loyalty amount, stores the check and the status, and starts the terminal
        /// loyalty payment for that amount. The final state, ProccessingLoyaltyPayment, is what
        /// makes the next DisplayText queue the card transfer.
        /// </summary>
        private void ProcessLoyaltyPayment(CheckInfo loyaltyCheckInfo)
        {
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            string salesPoint = Worker.SalesPoint.ToString();
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            LoyaltyRequestStatus loyaltyRequestStatus = Worker.PosClient.LoyaltyRequest(cashierId, salesPoint, Worker.TerminalId, loyaltyCheckInfo.Id, sessionId);
            Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            Worker.SetSessionObject("LoyaltyStatus", loyaltyRequestStatus);
            StartLoyaltyPayment(loyaltyRequestStatus.LoyaltyAmount.ToString());
            Worker.TransactionStates = TransactionStates.ProccessingLoyaltyPayment;
            
        }
        /// <summary>
        /// Handles the card info reply. Without loyalty data the state drops to initial and the
        /// check is unlocked. With loyalty data the POS recalculates the amount; for example
        /// PaymentDue "2000" and NewAmount 1800 store "1800", set CardPayment and RestartPayment,
        /// and start a card payment for 1800. If the POS call fails, the user is sent back to a
        /// menu.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            CheckInfo selectedCheckInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            string salesPoint= Worker.SalesPoint.ToString();
            // A mid made only of spaces is treated the same as no loyalty data.
            if (msg.CI.loyaltyinfo2 == null || msg.CI.loyaltyinfo2.mid.Trim() == "")
            {
                //Loyalty Not exists proceed normal payment
                Worker.TransactionStates = TransactionStates.initial; //proceed with normal payment
                UnLockCheck(selectedCheckInfo);
                return;
            }
           
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            ChangeAmountResponse res= Worker.PosClient.ChangeAmount(cashierId, salesPoint, Worker.TerminalId, Worker.CurrencyCode, selectedCheckInfo.Id, System.Convert.ToString(selectedCheckInfo.PaymentDue), msg.CI, sessionId, selectedCheckInfo.ReceiptNo);
            if (res != null && res.Success)
            {
                selectedCheckInfo.PaymentDue = res.NewAmount.ToString();
                // This loyaltyInfo is what later lets ProcessTerminalReady launch the loyalty
                // payment for this check.
                selectedCheckInfo.loyaltyInfo = new LoyatyCardData() { cardInfo=msg.CI, ChangeAmountResponse=res };
                Worker.SetSessionObject("SelectedCheck", selectedCheckInfo);
                Worker.PaymentSteps = PaymentSteps.CardPayment;
                Worker.TransactionStates = TransactionStates.RestartPayment;
                int price = int.Parse(selectedCheckInfo.PaymentDue);
                // The second test compares price with the value it was just parsed from, so only
                // price <= 0 can be true here. In that case Process(null) sees CardPayment and
                // RestartPayment and leaves as for an incorrect amount.
                if (price <= 0 || price > int.Parse(selectedCheckInfo.PaymentDue))
                {
                    Process(null);
                }
                else
                {
                    StartCardPayment(price.ToString());
                }
            }
            else
            {
                // Both failure paths end in the initial state, but only the path without a free
                // sale also unlocks the check and sets the terminal Idle.
                if (Worker.GetSessionObject<bool>("FreeSale"))
                {
                    Worker.NavigateToCommand("FreeSale");
                }
                else
                {
                    UnLockCheck(selectedCheckInfo);
                    Worker.NavigateToCommand(selectedCheckInfo == null ? "CashierMenu" : "Payment");
                    Worker.State = TerminalState.Idle;
                }
                Worker.TransactionStates = TransactionStates.initial;
            }
        }
        /// <summary>
        /// Handles user input results. A message without Da is ignored, and only the first result
        /// is read. Cancel-type results on the new amount prompt leave to FreeSale, Payment or
        /// CashierMenu. Other results restart the card payment or launch the loyalty payment,
        /// depending on step and state, and do nothing in any other combination. A Da with no
        /// results also navigates away.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            CheckInfo selectedCheckInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            var lastTransactionDeclinedCheck = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (msg.Da == null)
            {
                return;
            }
            else if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                // user inputs
                ResultItem resultItem = msg.Da.T2Ra.Results.First();
                if (msg.Da.Type == 998 && msg.Da.Action == 3)//Result of Enter New Amoun
                {
                    if (resultItem.Id == 67 || resultItem.Id == 69 ||  //user pressed Cancel or presssed F4
                        resultItem.Id == 70 || resultItem.Id == 71 || //User pressed Enter with no data
                        resultItem.Id == 74) //Incorrect amount entered
                    {
                        if (Worker.GetSessionObject<bool>("FreeSale"))
                        {
                            Worker.NavigateToCommand("FreeSale");
                        }
                        else
                        {
                            Worker.NavigateToCommand(selectedCheckInfo == null ? "CashierMenu" : "Payment");
                        }
                        
                        return;
                    }
                }
                // A positive PaymentDue restarts the card payment, otherwise Process(null) takes
                // its incorrect amount exit.
                if (Worker.PaymentSteps == PaymentSteps.CardPayment && (Worker.TransactionStates == TransactionStates.initial || Worker.TransactionStates ==  TransactionStates.RestartPayment))
                {
                    
                    if (selectedCheckInfo != null && int.Parse(selectedCheckInfo.PaymentDue) > 0)
                    {
                        StartCardPayment(selectedCheckInfo.PaymentDue);
                    }
                    else
                    {
                        Process(null);
                    }
                }
                else if (Worker.PaymentSteps == PaymentSteps.LoyaltyPayment && Worker.TransactionStates == TransactionStates.LaunchLoyaltyPayment)
                {
                    // Reads LoyaltyCheck, which ProcessLocalMode stored.
                    selectedCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
                    ProcessLoyaltyPayment(selectedCheckInfo);
                    return;
                }
            }
            else
            {
                if (Worker.GetSessionObject<bool>("FreeSale"))
                {
                    Worker.NavigateToCommand("FreeSale");
                }
                else
                {
                    Worker.NavigateToCommand(selectedCheckInfo == null ? "CashierMenu" : "Payment");
                }
            }
        }
        /// <summary>
        /// The amount must parse as an int. It is stored as AmountPaid before the request is sent,
        /// so the LocalMode handlers book exactly the amount requested here. The request goes
        /// through the shared OnePayAtTable message handler with this terminal's id and the ECR id.
        /// </summary>
        private void StartCardPayment(string amount)
        {
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs()
            {
                TerminalId = Worker.TerminalId,
                Object = Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId, amount, "48")
            });
        }

        /// <summary>
        /// Returns null without a cashier id. Both booking handlers treat null as having no receipt
        /// and skip the print state.
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check,string printData)
        {
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return null;
            }
            string salesPoint = Worker.SalesPoint.ToString();
            return Worker.PosClient.GetECRReceipt(cashierId, salesPoint, Worker.TerminalId, check.Id,printData);
        }
        /// <summary>
        /// Sends a number capture configuration for one query with Min 1, Max 8, Exp 2, Currmode 0
        /// and Target 1.
        /// </summary>
        private void ShowEnterNewAmount()
        {
            DeviceAttribute message = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = (int)Common.Enum.DeviceAttributType.NUMBER_CAPTURE,
                    Action = (int)Common.Enum.Ra2TAction.CONFIGURE,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                        new Query
                        {
                            Id = (int)Common.Enum.ButtonTitle.NUMBER_CAPTURE,
                            Exp = 2,
                            Currmode = 0,
                            Mode = (int)Common.Enum.NumberCaptureMode.PROMPT_1,
                            Target = 1,
                            Max = 8,
                            Min = 1
                        }
                        }
                    }
                }
            };
            Worker.SendJson(message);

        }

        /// <summary>
        /// Sends an amount information message that activates buttons and shows the given title and
        /// options as a list with custom numbering and Time 0.
        /// </summary>
        private void ShowNewAmount(string title, string[] options)
        {
            DeviceAttribute message = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = (int)Common.Enum.DeviceAttributType.AMOUNT_INFORMATION,
                    Action = (int)Common.Enum.Ra2TAction.ACTIVATE_BUTTONS,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                        new Query
                        {
                            Id = (int)Common.Enum.ButtonTitle.AMOUNT_INFORMATION,
                            Time = 0,
                            Numbering = (int)Common.Enum.AmountNumbering.CUSTOM,
                            Mode = (int)Common.Enum.AmountDisplayingType.LIST,
                            Target = 1,
                            Title = title,
                            Options = options
                        }
                        }
                    }
                }
            };
            Worker.SendJson(message);
        }
    }
}
