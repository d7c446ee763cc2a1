/*
 * Runs one terminal's card payment and the loyalty payment that can follow it as a state machine
 * kept on the worker. Each Process call first forces the terminal state, then branches on the
 * incoming message type, or, with no message, on the current payment step and transaction state.
 * String-keyed session objects carry the selected check, the loyalty check, collected print text,
 * the amount paid and the last failed transaction from one call to the next, so each handler reads
 * what an earlier handler stored. A card-info message leads to an amount change on the POS server
 * and then a card payment request, and the terminal's transaction result is reported through Pay
 * to set the next state. Terminal-ready messages then act on that state: they send the stored
 * receipt, start the loyalty request, show errors or navigate to another command.
 */
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Overrides the base command's Process and local-mode handlers and calls inherited helpers
    /// such as GetCardInfo, UnLockCheck, QueueTransferCardData and IsLoyaltyEnabled alongside the
    /// Worker.
    /// </summary>
    class DirectForcedOfflineCommand : BaseCommand
    {
        public DirectForcedOfflineCommand(string name, string step, RenbeDor.Interfaces.ITerminalWorker worker, Script script) : base(name, step, worker, script)
        { }

        public override void Process(AgentResponse message)
        {
            // Set on every call before any branch, so each message leaves the terminal state here
            // unless a later step changes it, as the failed amount change in ProcessJson does.
            Worker.State = TerminalState.SELECT_PAY_CASH;
            Worker.LogCommandActivity("DirectCardPaymentCommand", "Process",
                                       message?.Type.ToString() ?? "", ", State--" + Worker.State
                                      + ", PaymentSteps--" + Worker.PaymentSteps
                                      + ", TransactionState--" + Worker.TransactionStates
                                      + ", Message--" + message);
            // The null path runs when the command is entered without a terminal message, and when
            // ProcessJson calls Process(null) again after setting the step and state.
            if (message == null)
            {
                // May be null when no check is selected; the branches below treat null as nothing
                // to pay.
                var checkInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
                // In the bill step with a read request pending, it asks the terminal for card
                // data; the WAITING_FOR_CARD_INFO state makes the next JSON message parse as
                // CardInfoMsg.
                if (Worker.PaymentSteps == PaymentSteps.Bill && Worker.TransactionStates == TransactionStates.READ_REQUEST)
                {
                    GetCardInfo();
                    Worker.TransactionStates = TransactionStates.WAITING_FOR_CARD_INFO;
                }
                else if (Worker.PaymentSteps == PaymentSteps.CardReading &&  (Worker.TransactionStates == TransactionStates.READ_REQUEST ||
                        Worker.TransactionStates == TransactionStates.TEXT_PRINT))
                {
                    // Both accepted states end as TEXT_PRINT before the payment starts, which is
                    // the state ProcessJson(DeviceAttribute) checks when it restarts a payment.
                    Worker.TransactionStates = TransactionStates.TEXT_PRINT;
                    if (Worker.TransactionStates == TransactionStates.TEXT_PRINT)
                    {
                        // PaymentDue is text, and int.Parse throws if it is not a whole number;
                        // for example "1500" gives 1500 and starts a payment, while "0" navigates
                        // back to Payment.
                        var numPayAmount = checkInfo == null ? 0 : int.Parse(checkInfo.PaymentDue);
                        // With no check, or nothing left to pay, it leaves as an incorrect amount
                        // does.
                        if (checkInfo == null || numPayAmount <= 0)
                        {
                            // With no check the target is CashierMenu; with a check that has
                            // nothing left to pay it is Payment.
                            Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment", null);
                        }
                        else
                        {
                            // The amount goes on as text; StartCardPayment parses it again and
                            // stores it as AmountPaid for the later Pay call.
                            StartCardPayment(checkInfo.PaymentDue);
                        }
                    }
                }
                else if (Worker.TransactionStates == TransactionStates.PROCESS_LOYALTY_PAYMENT)
                {
                    // The loyalty step uses the check that ProcessLocalMode stored as LoyaltyCheck
                    // on full payment, because SelectedCheck was cleared at that point.
                    checkInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");                    
                    ProcessLoyaltyPayment(checkInfo);
                }
            }
            else{
                // Message types without a case here are ignored, and the forced terminal state
                // from the start of Process still applies.
                switch(message.Type)
                {
                    case MessageType.JSON:
                        // Same start as the null path: a bill-step read request asks for card data
                        // before anything else is parsed.
                        if (Worker.PaymentSteps == PaymentSteps.Bill && Worker.TransactionStates == TransactionStates.READ_REQUEST)
                        {
                            GetCardInfo();
                            Worker.TransactionStates = TransactionStates.WAITING_FOR_CARD_INFO;
                        }
                        else
                        {
                            // The transaction state picks the JSON shape: card data while waiting
                            // for it, otherwise a device attribute message; the ProcessJson
                            // overload follows from the parsed type.
                            if (Worker.TransactionStates == TransactionStates.WAITING_FOR_CARD_INFO)
                            {
                                var cardMsg = Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                                ProcessJson(cardMsg);
                            }
                            else
                            {
                                var deviceAttribute = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                                ProcessJson(deviceAttribute);
                            }
                        }
                        break;
                    case MessageType.PRINT_TEXT:
                        // Only collects the text; the local-mode handlers split and clear it when
                        // the transaction result arrives.
                        ProcessPrintText(message.Dfs13PrintText);
                        break;
                    case MessageType.TRANSACTION:
                    {
                        // PROCESS_COMPLETED in the loyalty step is set by ProcessDisplayText after
                        // the loyalty card data is queued, so this transaction is the loyalty
                        // result; any other transaction is taken as the card payment result.
                        if (Worker.PaymentSteps == PaymentSteps.Loyalty && Worker.TransactionStates == TransactionStates.PROCESS_COMPLETED)
                        {
                            ProcessLoyaltyLocalMode(message.Dfs13LocalMode);
                        }
                        else
                        { 
                            ProcessLocalMode(message.Dfs13LocalMode);
                        }
                    }    
                        break;
                    case MessageType.TERMINAL_READY:
                        ProcessTerminalReady();
                        break;
                    case MessageType.DISPLAY_TEXT:
                        ProcessDisplayText();
                        break;
                }
            }
        }

        /// <summary>
        /// Acts only in WAITING_FOR_LOYALTY, which ProcessLoyaltyPayment sets. It passes the stored
        /// loyalty status's BAN on, clears the status and moves to PROCESS_COMPLETED, so the next
        /// transaction goes to ProcessLoyaltyLocalMode. A missing LoyaltyStatus session object
        /// would throw here.
        /// </summary>
        private void ProcessDisplayText()
        {
            switch (Worker.TransactionStates)
            {
                case TransactionStates.WAITING_FOR_LOYALTY:
                    var loyaltyRequestStatus = Worker.GetSessionObject<LoyaltyRequestStatus>("LoyaltyStatus");
                    QueueTransferCardData(loyaltyRequestStatus.BAN, "0000");
                    Worker.SetSessionObject("LoyaltyStatus",null);
                    Worker.TransactionStates = TransactionStates.PROCESS_COMPLETED;
                    break;
            }
        }

        /// <summary>
        /// Appends texts in arrival order, and that order matters: with two or more entries the
        /// local-mode handlers take the first as the customer text and the second as the employee
        /// text.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {
            var printed = Worker.GetSessionObject<IList<string>>("PrintMessage") ?? new List<string>();
            printed.Add(msg.Text);
            Worker.SetSessionObject("PrintMessage", printed);
        }

        private void ProcessTerminalReady()
        {
            // The print data is stored only when a Pay call reports nothing left due, and the
            // loyalty check after a fully paid card payment.
            var printMsg =Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");
            var loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
            // In a slip state the stored receipt is sent once and then removed, so a repeated
            // terminal-ready message does not send it again before the state moves on.
            if (Worker.TransactionStates == TransactionStates.DISPLAY_SLIP || Worker.TransactionStates == TransactionStates.SLIP_PRINTED || Worker.TransactionStates == TransactionStates.LOYALTY_SLIP_PRINTED)
            {

                if (printMsg != null)
                {
                    Worker.SendJson(printMsg);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }
                if (Worker.TransactionStates == TransactionStates.SLIP_PRINTED)
                {
                    Worker.TransactionStates = TransactionStates.PAYMENT_CASH_SUCCESS;
                }
                else if(Worker.TransactionStates == TransactionStates.LOYALTY_SLIP_PRINTED)
                {
                    Worker.TransactionStates = TransactionStates.LOYALTY_CLOSING;
                }
                else if (this.IsLoyaltyEnabled)
                {
                    Worker.PaymentSteps = PaymentSteps.Loyalty;
                    Worker.TransactionStates = TransactionStates.PROCESS_LOYALTY_PAYMENT;
                }else
                    Worker.TransactionStates = TransactionStates.LOYALTY_CLOSING;
            }
            else if (Worker.TransactionStates == TransactionStates.PROCESS_LOYALTY_PAYMENT && loyaltyCheckInfo != null && loyaltyCheckInfo.loyaltyInfo != null)
            {
                ProcessLoyaltyPayment(loyaltyCheckInfo);
            }
            else if (Worker.TransactionStates == TransactionStates.BAXI_INVALID_AMOUNT)
            {
                // After the error is shown, the card-reading step goes back to READ_REQUEST and
                // any other step to PROCESS_LOYALTY_PAYMENT, so the same step can be tried again.
                ShowInvalidCurrency();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CardReading ? TransactionStates.READ_REQUEST : TransactionStates.PROCESS_LOYALTY_PAYMENT;
            }
            else if (Worker.TransactionStates == TransactionStates.FAILURE_CONNECTION)
            {
                // Same return to the current step as the invalid-amount case, after the connection
                // error is shown.
                ShowConnectionError();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CardReading ? TransactionStates.READ_REQUEST : TransactionStates.PROCESS_LOYALTY_PAYMENT;
            }
            else
            {
                // SelectedCheck is null after a full payment or a connection failure, which sends
                // most of the cases below to CashierMenu.
                var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");

                if (Worker.TransactionStates == TransactionStates.PAYMENT_CASH_SUCCESS)
                {
                    // The navigation happens first, and PRINT_RECEIPT_FINISH then marks the
                    // success as handled.
                    Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment", null);
                    Worker.TransactionStates = TransactionStates.PRINT_RECEIPT_FINISH;
                }
                else if (Worker.TransactionStates == TransactionStates.BAXI_ADVICE)
                {
                    // Reached when Pay left an amount due or failed; the status message is shown
                    // and the current step is restarted as in the error cases above.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                    Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CardReading ? TransactionStates.READ_REQUEST : TransactionStates.PROCESS_LOYALTY_PAYMENT;
                }
                else if (selectedCheck == null || Worker.TransactionStates == TransactionStates.LOYALTY_CLOSING)
                {
                    // int.Parse below throws if this session string is missing or not a number.
                    var selectedSalesPointCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
                    var cashierMenuSettings = Worker.GetCommandConfig("CashierMenu");
                    // With no selected check, one cashier-menu feature and at most two checks at
                    // the sales point, the admin session is finished instead of returning to a
                    // menu.
                    if (selectedCheck == null && cashierMenuSettings.Settings.Features.Count == 1 && int.Parse(selectedSalesPointCheckCount) <= 2)
                    {
                        if (Worker.AutoLogin == Common.Enum.AutoLoginType.REMEMBER_ME)
                        {
                            // REMEMBER_ME auto-login loses its stored session value before the
                            // admin session is finished.
                            Worker.SetSessionObject("AutoLogin", null);
                        }
                        Worker.AdminFinish();
                    }
                    else
                        Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment", null);
                }
                else
                {
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                }

            }
        }

        /// <summary>
        /// Reports a card transaction result to the POS server with Pay, splits the collected print
        /// text, and picks the next transaction state from the reply. ProcessTerminalReady then
        /// acts on that state.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            // Result 1 returns before anything changes, so the collected print text and the
            // session objects stay as they are.
            if (msg.Result == 1)
            {
                return;
            }
            // Set before the checks below, so each early return leaves PAYMENT_COMPLETED.
            Worker.TransactionStates = TransactionStates.PAYMENT_COMPLETED;           
            var printMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string printTextCustomer = null;
            string printTextEmployee = null;
            // One entry becomes the employee text only; with two or more entries the first is the
            // customer text, the second the employee text, and any others are dropped.
            if (printMessage != null && printMessage.Count > 0)
            {
                if (printMessage.Count == 1)
                {
                    printTextEmployee = printMessage[0];
                }
                else
                {
                    printTextCustomer = printMessage[0];
                    printTextEmployee = printMessage[1];
                }
            }

            // Cleared before the early returns, so the next transaction starts with an empty list.
            Worker.SetSessionObject("PrintMessage", null);
           
            var checkInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            var lastTransactionInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (checkInfo == null)
            {
                return;
            }
            // Result 2 keeps the check selected, drops the paid and loyalty records, and returns
            // to READ_REQUEST so card reading restarts for the same check.
            if (msg.Result == 2)
            {
                //Same check should be paid again
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.SetSessionObject("SelectedCheck", checkInfo);
                Worker.SetSessionObject("LoyaltyCheck", null);
                Worker.TransactionStates = TransactionStates.READ_REQUEST;
                return;
            }
            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var salesPointId = Worker.SalesPoint.ToString();
            // AmountPaid is stored by StartCardPayment; a missing value reads as 0 and stops here
            // without calling Pay.
            var amount = Worker.GetSessionObject<int>("AmountPaid");
            if (amount == 0)
            {
                return;
            }

            // Whichever branch runs, the sequence number goes up by one before Pay, for example
            // from 4 to 5, and that number is sent with this attempt.
            if (lastTransactionInfo != null && lastTransactionInfo.Id != "0" && checkInfo.Id == lastTransactionInfo.Id)
            {
                checkInfo.SequnceNbr = checkInfo.SequnceNbr + 1;
            }
            else
                checkInfo.SequnceNbr = checkInfo.SequnceNbr + 1;

            var sessionId = Worker.GetSessionObject<string>("SessionId");
            // The two literals after the print texts are "01" and "1" here, while the loyalty
            // handler sends "2" in the second position.
            var response = Worker.PosClient.Pay(cashierId, salesPointId, Worker.TerminalId, Worker.CurrencyCode, 
                                                checkInfo.Id, Convert.ToString(amount), printTextEmployee, printTextCustomer, "01", "1", sessionId, msg, checkInfo.ReceiptNo, checkInfo.SequnceNbr);
            // The connection flag is read after the call and before the reply is used; the
            // selection is dropped and FAILURE_CONNECTION is shown on the next terminal-ready
            // message.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.FAILURE_CONNECTION;
                return;
            }

            if (response.Success)
            {
                // When nothing is left due, the receipt is stored for the ready handler, the check
                // is kept as LoyaltyCheck for the loyalty step, LastCheckPaid gets the local-mode
                // data, and the selection is cleared.
                if (response.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    var printMsg = GetECRReceipt(checkInfo, response.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", printMsg);
                    Worker.SetSessionObject("LoyaltyCheck", checkInfo);
                    checkInfo.LocalMode = msg;
                    Worker.SetSessionObject("LastCheckPaid", checkInfo);
                    Worker.SetSessionObject("SelectedCheck", null);
                    
                    // Without a receipt the DISPLAY_SLIP stage is skipped, and the state goes
                    // straight to the step that DISPLAY_SLIP would have led to.
                    if (printMsg == null)
                    {
                        if (this.IsLoyaltyEnabled)
                        {
                            Worker.PaymentSteps = PaymentSteps.Loyalty;
                            Worker.TransactionStates = TransactionStates.PROCESS_LOYALTY_PAYMENT;
                        }else
                            Worker.TransactionStates = TransactionStates.LOYALTY_CLOSING;
                    }
                    else
                        Worker.TransactionStates = TransactionStates.DISPLAY_SLIP;
                }
                else
                    Worker.TransactionStates = TransactionStates.BAXI_ADVICE;
            }
            else
            {
                // Response code "15" clears the selection and the print data and leads to the
                // invalid-amount message. Any other failure keeps the selection but clears
                // LastCheckPaid. Both paths store the check as LastTrasNxtInfo; for example,
                // number 5 was sent and 4 is stored.
                if (response.RespCode == "15")
                {
                    // The sequence number was incremented before Pay, so setting it back by one
                    // restores the number that was in use before this attempt.
                    checkInfo.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", checkInfo);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.BAXI_INVALID_AMOUNT;
                }
                else
                {
                    checkInfo.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", checkInfo);
                    Worker.SetSessionObject("LastCheckPaid", null);
                    Worker.TransactionStates = TransactionStates.BAXI_ADVICE;
                }
            }
        }

        /// <summary>
        /// Works like ProcessLocalMode but for the loyalty check, and sends "2" in place of "1" to
        /// Pay. Result 0, or result 3 with RejectionSource "0", goes on to Pay; every other result
        /// unlocks the check and returns to PROCESS_LOYALTY_PAYMENT, including result 1, which has
        /// no early return here.
        /// </summary>
        public override void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            // Set first, so every early return below leaves PROCESS_COMPLETED.
            Worker.TransactionStates = TransactionStates.PROCESS_COMPLETED;
            var printMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string printTextCustomer = null;
            string printTextEmployee = null;
            if (printMessage != null && printMessage.Count > 0)
            {
                if (printMessage.Count == 1)
                {
                    printTextEmployee = printMessage[0];
                }
                else
                {
                    printTextCustomer = printMessage[0];
                    printTextEmployee = printMessage[1];
                }
            }
            Worker.SetSessionObject("PrintMessage", null);

            var checkInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
            var lastTransactionInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (checkInfo == null)
            {
                return;
            }
            // Result 2 unlocks the check and stores it as both the selected and the loyalty check,
            // so the loyalty payment can be run again.
            if (msg.Result == 2)
            {
                UnLockCheck(checkInfo);
                //Same check should be paid again
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.SetSessionObject("SelectedCheck", checkInfo);
                Worker.SetSessionObject("LoyaltyCheck", checkInfo);
                Worker.TransactionStates = TransactionStates.PROCESS_LOYALTY_PAYMENT;
                return;
            }
            else if (msg.Result != 0 && msg.Result != 3)
            {
                // Results other than 0, 2 and 3 keep the loyalty check as it is and drop
                // LastCheckPaid before retrying.
                UnLockCheck(checkInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.TransactionStates = TransactionStates.PROCESS_LOYALTY_PAYMENT;
                return;
            }
            else if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                // A result-3 rejection from a source other than "0" retries without touching
                // LastCheckPaid or SelectedCheck.
                UnLockCheck(checkInfo);
                //Same check should be paid again
                Worker.SetSessionObject("LoyaltyCheck", checkInfo);    
                Worker.TransactionStates = TransactionStates.PROCESS_LOYALTY_PAYMENT;
                return;
            }

            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var salesPointId = Worker.SalesPoint.ToString();
            var amount = Worker.GetSessionObject<int>("AmountPaid");
            if (amount == 0)
            {
                return;
            }

            if (lastTransactionInfo != null && lastTransactionInfo.Id != "0" && checkInfo.Id == lastTransactionInfo.Id)
            {
                // As in the card path, the sequence number goes up by one before Pay and goes back
                // down if Pay fails.
                checkInfo.SequnceNbr = checkInfo.SequnceNbr + 1;
            }
            else
                checkInfo.SequnceNbr = checkInfo.SequnceNbr + 1;

            var sessionId = Worker.GetSessionObject<string>("SessionId");
            var response = Worker.PosClient.Pay(cashierId, salesPointId, Worker.TerminalId, Worker.CurrencyCode, checkInfo.Id, Convert.ToString(amount), printTextEmployee, printTextCustomer, "01", "2", sessionId, msg,checkInfo.ReceiptNo, checkInfo.SequnceNbr );
           
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.FAILURE_CONNECTION;
                return;
            }

            if (response.Success)
            {
                if (response.AmountDue == 0)
                {                    
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    var printMsg = GetECRReceipt(checkInfo, response.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", printMsg);
                    checkInfo.LocalMode = msg;
                    Worker.SetSessionObject("LastCheckPaid", checkInfo);
                    Worker.SetSessionObject("LoyaltyCheck", null);
                    // With a receipt, LOYALTY_SLIP_PRINTED lets the next ready message send it and
                    // then move to LOYALTY_CLOSING; without one the state goes to closing at once.
                    Worker.TransactionStates = (printMsg != null) ? TransactionStates.LOYALTY_SLIP_PRINTED : TransactionStates.LOYALTY_CLOSING;
                }
                else
                {
                    Worker.TransactionStates = TransactionStates.BAXI_ADVICE;
                }
            }
            else
            {
                // The failure handling is the same as for the card payment: code "15" clears the
                // selection and print data, and other codes clear LastCheckPaid.
                if (response.RespCode == "15")
                {
                    checkInfo.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", checkInfo);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.BAXI_INVALID_AMOUNT;
                }
                else
                {   
                    checkInfo.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", checkInfo);
                    Worker.SetSessionObject("LastCheckPaid", null);
                    Worker.TransactionStates = TransactionStates.BAXI_ADVICE;
                }
            }
        }
       
        /// <summary>
        /// Asks the POS server for the loyalty data of the check, stores the check and the reply in
        /// the session, sends a loyalty payment for the reply's LoyaltyAmount, and waits. The next
        /// display-text message then completes it through ProcessDisplayText. Without a cashier id
        /// nothing is sent and the state stays unchanged.
        /// </summary>
        private void ProcessLoyaltyPayment(CheckInfo loyaltyCheckInfo)
        {
            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var salesPointId = Worker.SalesPoint.ToString();
            var sessionId = Worker.GetSessionObject<string>("SessionId");
            var response = Worker.PosClient.LoyaltyRequest(cashierId, salesPointId, Worker.TerminalId, loyaltyCheckInfo.Id, sessionId);
            Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            Worker.SetSessionObject("LoyaltyStatus", response);
            StartLoyaltyPayment(response.LoyaltyAmount.ToString());
            Worker.TransactionStates = TransactionStates.WAITING_FOR_LOYALTY;
        }

        /// <summary>
        /// Handles card data sent by the terminal after GetCardInfo. A loyalty card identified by a
        /// non-blank mid leads to a server-side amount change, and the card payment then starts for
        /// the new amount.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");

            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var salesPointId = Worker.SalesPoint.ToString();

            // No loyalty data or a blank mid sends the flow back to READ_REQUEST with the check
            // unlocked and no amount change.
            if(msg.CI.loyaltyinfo2 == null || msg.CI.loyaltyinfo2.mid.Trim() == "") {
                Worker.TransactionStates = TransactionStates.READ_REQUEST;
                UnLockCheck(selectedCheck);
                return;
            }
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            // The current due amount goes to the server with the card data; the reply's NewAmount
            // replaces PaymentDue only on success.
            ChangeAmountResponse response = Worker.PosClient.ChangeAmount (cashierId, salesPointId, Worker.TerminalId, Worker.CurrencyCode,
                                                selectedCheck.Id, Convert.ToString(selectedCheck.PaymentDue), msg.CI, sessionId, selectedCheck.ReceiptNo);

            if (response != null && response.Success) {
                selectedCheck.PaymentDue = response.NewAmount.ToString();
                // Attaching the card data and reply here is what later lets ProcessTerminalReady
                // start the loyalty request for this check.
                selectedCheck.loyaltyInfo = new LoyatyCardData {
                    cardInfo = msg.CI, ChangeAmountResponse = response
                };

                Worker.SetSessionObject ("SelectedCheck", selectedCheck);
                // The step and state are set so that Process(null) takes its card-reading branch.
                Worker.PaymentSteps = PaymentSteps.CardReading;
                Worker.TransactionStates = TransactionStates.TEXT_PRINT;
                var numPayAmount = int.Parse(selectedCheck.PaymentDue);
                // For example, a due of 1000 changed to 0 calls Process(null), which navigates to
                // Payment; a new amount of 800 starts a card payment for 800.
                if (numPayAmount <= 0 || numPayAmount > int.Parse(selectedCheck.PaymentDue))
                {
                    Process (null);
                } else {
                    StartCardPayment (numPayAmount.ToString ());
                }
            } else {
                // On a failed or missing reply the check is unlocked, and the menu terminal state
                // replaces the SELECT_PAY_CASH set at the start of Process.
                UnLockCheck(selectedCheck);           
                Worker.NavigateToCommand (selectedCheck == null ? "CashierMenu" : "Payment", null);
                Worker.State = TerminalState.SELECT_PAYMENT_METHOD_MENU;
                Worker.TransactionStates = TransactionStates.READ_REQUEST;
            }
        }

        /// <summary>
        /// Handles device attribute replies from the terminal. Only the first result is read, and
        /// it either leaves the command, restarts the card payment, or starts the loyalty request,
        /// depending on the step and state.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            var lastTransactionInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            // A message without a definition is ignored, and the state set at the start of Process
            // remains.
            if (msg.Da == null)
            {
                return;
            }
            else if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First ();
                // A type-998, action-3 reply whose first result id is in the listed set leaves the
                // command at once.
                if (msg.Da.Type == 998 && msg.Da.Action == 3) {
                    if (result.Id == 67 || result.Id == 69 || result.Id == 70 || result.Id == 71 || result.Id == 74) {
                        Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment", null);
                        return;
                    }
                }

                if (Worker.PaymentSteps == PaymentSteps.CardReading && (Worker.TransactionStates == TransactionStates.READ_REQUEST ||
                    Worker.TransactionStates == TransactionStates.TEXT_PRINT)) {
                    // A check with nothing due, or no check at all, goes through the null path,
                    // which navigates away.
                    var amountDue = selectedCheck == null ? 0 : int.Parse(selectedCheck.PaymentDue);
                    if (selectedCheck == null || amountDue <= 0) {
                        Process (null);
                    } else {
                        StartCardPayment (selectedCheck.PaymentDue);
                    }
                } else if (Worker.PaymentSteps == PaymentSteps.Loyalty && Worker.TransactionStates == TransactionStates.PROCESS_LOYALTY_PAYMENT) {
                    // The loyalty check replaces the selected check, because the selection was
                    // cleared after the card payment.
                    selectedCheck = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");                    
                    ProcessLoyaltyPayment(selectedCheck);
                }
            }
            else
            {
                // A definition without results leaves to CashierMenu or Payment.
                Worker.NavigateToCommand (selectedCheck == null ? "CashierMenu" : "Payment", null);
            }                       
        }

        /// <summary>
        /// Stores the amount as an int in AmountPaid, which the local-mode handlers later send to
        /// Pay and use to stop when it is 0. It then sends the generated card payment request for
        /// this terminal. A non-numeric amount throws before anything is sent.
        /// </summary>
        private void StartCardPayment(string amount)
        {
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs
            {
                TerminalId = Worker.TerminalId,
                Object = Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId,amount,"64")
            });            
        }

        /// <summary>
        /// Returns null when no cashier id is stored, and the callers take null as no receipt, so
        /// the slip states are skipped.
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check, string printData)
        {
            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (string.IsNullOrEmpty(cashierId))
            {
                return null;
            }
            var salesPointId = Worker.SalesPoint.ToString();

            return Worker.PosClient.GetECRReceipt(cashierId, salesPointId, Worker.TerminalId, check.Id, printData);            
        }

        /// <summary>
        /// Builds a number-capture configuration message for the terminal, with one query set to
        /// the values shown, and sends it as JSON.
        /// </summary>
        private void ShowEnterNewAmount()
        {
            var msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = (int)DeviceAttributType.NUMBER_CAPTURE,
                    Action = (int)Ra2TAction.CONFIGURE,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = (int)ButtonTitle.NUMBER_CAPTURE,
                                Exp = 2,
                                Currmode = 0,
                                Mode = (int)NumberCaptureMode.PROMPT_1,
                                Target = 1,
                                Max = 8,
                                Min = 1
                            }
                        }
                    }
                }
            };
            Worker.SendJson(msg);
        }

        /// <summary>
        /// Builds an amount-information message that activates buttons, with the given title and
        /// options shown as a list, and sends it as JSON.
        /// </summary>
        private void ShowNewAmount(string title, string[] options)
        {
            var msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = (int)DeviceAttributType.AMOUNT_INFORMATION,
                    Action = (int)Ra2TAction.ACTIVATE_BUTTONS,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = (int)ButtonTitle.AMOUNT_INFORMATION,
                                Time = 0,
                                Numbering = (int)AmountNumbering.CUSTOM,
                                Mode = (int)AmountDisplayingType.LIST,
                                Target = 1,
                                Title = title,
                                Options = options
                            }
                        }
                    }
                }
            };
            Worker.SendJson(msg);
        }
    }
}
