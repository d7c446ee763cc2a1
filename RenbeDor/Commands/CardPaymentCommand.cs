/*
 * Drives a card payment on a pay-at-table terminal as a state machine keyed on the worker's
 * PaymentSteps and TransactionStates, with each agent message type routed to its own handler. A
 * null message restarts the current step: a loyalty card read, the amount prompt or a loyalty
 * payment. An amount entered through a JSON reply starts a card payment. The terminal's local-mode
 * result is then posted to the POS with Pay, and the outcome is stored in session objects and a
 * new TransactionStates value. Each following TERMINAL_READY reads that state to print a receipt,
 * start a loyalty payment, show an error or navigate to another command.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using System.Linq;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Commands
{
    class CardPaymentCommand : BaseCommand
    {


        public CardPaymentCommand(string name, string step, Interfaces.ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }



        /// <summary>
        /// Sets CARD_PAYMENT before logging, so the logged state is always CARD_PAYMENT, then
        /// dispatches on the message.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            Worker.State = TerminalState.CARD_PAYMENT;
            Worker.LogCommandActivity("CardPaymentCommand", "Process", message?.Type.ToString() ?? "",
                ", State--" + Worker.State.ToString() +
                ", PaymentSteps--" + Worker.PaymentSteps.ToString() +
                ", TransactionState--" + Worker.TransactionStates.ToString() +
                ", Message--" + message);

            // A null message comes from navigation or from ProcessJson restarting after a bad
            // amount. The screen is chosen from PaymentSteps alone, and the method returns without
            // reading any message.
            if (message == null)
            {
                switch (Worker.PaymentSteps)
                {
                    // With loyalty enabled the card is read first under CARD_INFO, so the reply
                    // JSON is later parsed as CardInfoMsg; without it the flow goes straight to
                    // the amount prompt.
                    case PaymentSteps.LOYALTY_BAN:
                        if (IsLoyaltyEnabled)
                        {
                            // GET LOYALTY BAN
                            Worker.TransactionStates = TransactionStates.CARD_INFO;
                            GetCardInfo();
                        }
                        else
                        {
                            // ShowEnterNewAmount sets UNKNOWN itself, so AMOUNT_SELECTED must be
                            // assigned after the call or it would be overwritten.
                            ShowEnterNewAmount();
                            Worker.TransactionStates = TransactionStates.AMOUNT_SELECTED;
                        }
                        break;
                    case PaymentSteps.NEW_AMOUNT:
                        ShowEnterNewAmount();
                        Worker.TransactionStates = TransactionStates.AMOUNT_SELECTED;
                        break;
                    case PaymentSteps.PAYMENT:
                        // Resumes the loyalty payment for the check stored under "LoyaltyCheck";
                        // ProcessLoyaltyPayment reads its Id.
                        var loyaltyCheck = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
                        ProcessLoyaltyPayment(loyaltyCheck);
                        break;

                }

                return;


            }

            switch (message.Type)
            {
                case MessageType.JSON:

                    // The same JSON message type carries either a card read result or a
                    // number-capture reply, and only TransactionStates tells them apart.
                    if (Worker.TransactionStates == TransactionStates.CARD_INFO)
                    {
                        var cardInfoMsg = Common.Util.GetJsonObject<CardInfoMsg>(
                            message.Dfs13JsonReceived);
                        ProcessJson(cardInfoMsg);

                    }
                    else
                    {
                        var msg = Common.Util.GetJsonObject<DeviceAttribute>(
                            message.Dfs13JsonReceived);
                        ProcessJson(msg);
                    }

                    break;
                // Printed lines accumulate in the session until the next local-mode result
                // consumes them.
                case MessageType.PRINT_TEXT:
                    ProcessPrintText(message.Dfs13PrintText);
                    break;
                case MessageType.LOCAL_MODE:
                    // Only a local-mode result that arrives in the PAYMENT step after
                    // ProcessDisplayText has set LOYALTY_VOID_LOCAL_MODE_RESULT is handled as a
                    // loyalty payment; every other result is treated as an ordinary card payment.
                    if (Worker.PaymentSteps == PaymentSteps.PAYMENT &&
                        Worker.TransactionStates == TransactionStates.LOYALTY_VOID_LOCAL_MODE_RESULT) // Loyalty Payment
                    {
                        ProcessLoyaltyLocalMode(message.Dfs13LocalMode);
                    }
                    else
                        ProcessLocalMode(message.Dfs13LocalMode);


                    break;
                case MessageType.TERMINAL_READY:

                    ProcessTerminalReady();

                    break;

                case MessageType.DISPLAY_TEXT:
                    ProcessDisplayText();
                    break;
            }
        }

        /// <summary>
        /// Acts only after ProcessLoyaltyPayment has set LOYALTY_APPROVED. It queues the BAN from
        /// the stored loyalty status, clears that status and moves to
        /// LOYALTY_VOID_LOCAL_MODE_RESULT, so the next LOCAL_MODE message goes to
        /// ProcessLoyaltyLocalMode and a repeated DISPLAY_TEXT does nothing.
        /// </summary>
        private void ProcessDisplayText()
        {
            if (Worker.TransactionStates == TransactionStates.LOYALTY_APPROVED)
            {

                var loyaltyInfo = Worker.GetSessionObject<LoyaltyRequestStatus>("LoyaltyStatus");
                // TRANSFER IMAT CARD DATA
                QueueTransferCardData(loyaltyInfo.BAN, "0000");
                Worker.SetSessionObject("LoyaltyStatus", null);
                Worker.TransactionStates = TransactionStates.LOYALTY_VOID_LOCAL_MODE_RESULT;

            }
        }

        /// <summary>
        /// A missing list starts a new one. ProcessLocalMode and ProcessLoyaltyLocalMode read at
        /// most the first two entries.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {

            var list = Worker.GetSessionObject<IList<string>>("PrintMessage") ?? new List<string>();
            list.Add(msg.Text);
            Worker.SetSessionObject("PrintMessage", list);
        }

        /// <summary>
        /// Each TERMINAL_READY moves the flow one step from the state left by the previous handler.
        /// The branches are tested in order, so receipt states take precedence over the loyalty and
        /// error states.
        /// </summary>
        private void ProcessTerminalReady()
        {
            // TERMIANL READY PROCESS
            var selectedCheckPrintData = Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");
            var loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");



            // Any pending ECR receipt is sent once and cleared. Then RECEIPT_PRINTED (a partial
            // payment) becomes NEXT, the loyalty receipt state becomes LOYALTY_PRINTED, and
            // RECEIPT_READ (a full payment) moves to the loyalty step or to LOYALTY_PRINTED.
            if (Worker.TransactionStates == TransactionStates.RECEIPT_READ || Worker.TransactionStates == TransactionStates.RECEIPT_PRINTED || Worker.TransactionStates == TransactionStates.RECEIPT_PRINTED_VOID_LOCAL_MODE_RESULT)
            {
                if (selectedCheckPrintData != null)
                {
                    Worker.SendJson(selectedCheckPrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }



                if (Worker.TransactionStates == TransactionStates.RECEIPT_PRINTED)
                {
                    // NEXT
                    Worker.TransactionStates = TransactionStates.NEXT;
                }
                else if (Worker.TransactionStates == TransactionStates.RECEIPT_PRINTED_VOID_LOCAL_MODE_RESULT)
                {
                    Worker.TransactionStates = TransactionStates.LOYALTY_PRINTED;
                }
                else
                {
                    // With loyalty enabled, the next TERMINAL_READY takes the LOYALTY_WAIT branch
                    // below, using the "LoyaltyCheck" object stored by ProcessLocalMode.
                    if (IsLoyaltyEnabled)
                    {
                        Worker.PaymentSteps = PaymentSteps.PAYMENT;
                        Worker.TransactionStates = TransactionStates.LOYALTY_WAIT;
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.LOYALTY_PRINTED;
                    }
                }


            }
            else
            if (Worker.TransactionStates == TransactionStates.LOYALTY_WAIT && loyaltyCheckInfo != null &&
                loyaltyCheckInfo.loyaltyInfo != null)
            {

                // This runs only when the stored check carries loyalty data from
                // ProcessJson(CardInfoMsg). Otherwise LOYALTY_WAIT falls through to the last
                // branch, where the cleared selected check leads to the cashier menu or finish
                // path.
                ProcessLoyaltyPayment(loyaltyCheckInfo);


            }
            else
            if (Worker.TransactionStates == TransactionStates.UNSUPPORTED_CURRENCY)
            {
                ShowInvalidCurrency();
                // The error is shown once; the state then returns to IDLE in the amount step or to
                // LOYALTY_WAIT otherwise, so the next TERMINAL_READY does not repeat it.
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.NEW_AMOUNT ?
                    TransactionStates.IDLE :
                    TransactionStates.LOYALTY_WAIT;
            }
            else
            if (Worker.TransactionStates == TransactionStates.CONNECTION_ERROR)
            {
                ShowConnectionError();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.NEW_AMOUNT ?
                    TransactionStates.IDLE :
                    TransactionStates.LOYALTY_WAIT;
            }
            else
            {
                var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
                // NEXT follows a partial payment, where the check stays selected, so the flow
                // normally returns to "Payment".
                if (Worker.TransactionStates == TransactionStates.NEXT)
                {
                    // CHECK NEXT PRINT PAYMENT / LOYALTY
                    Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                    Worker.TransactionStates = TransactionStates.IDLE;
                }
                else
                 if (Worker.TransactionStates == TransactionStates.RECEIPT_NOT_PRINTED)
                {

                    // RECEIPT_NOT_PRINTED is set when Pay fails with any response code other than
                    // "15", or when a loyalty Pay leaves an amount due.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                    Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.NEW_AMOUNT ?
                        TransactionStates.IDLE :
                        TransactionStates.LOYALTY_WAIT;
                }
                else
                if (selectedCheck == null || Worker.TransactionStates == TransactionStates.LOYALTY_PRINTED)
                {

                    // The admin session finishes instead of returning to the menu only when no
                    // check is selected, the cashier menu has exactly one feature and the check
                    // count parses to 2 or less. For example, "2" with one feature finishes, and
                    // "3" goes to "CashierMenu". The count must be a numeric string for int.Parse.
                    string selectedSalesPointCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
                    var cashierMenu = Worker.GetCommandConfig("CashierMenu");
                    if (selectedCheck == null && cashierMenu.Settings.Features.Count == 1 && int.Parse(selectedSalesPointCheckCount) <= 2)
                    {
                        // With REMEMBER_ME the stored auto-login object is cleared before
                        // finishing.
                        if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject("AutoLogin", null);
                        }
                        Worker.AdminFinish();
                    }
                    else
                    {
                        Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                    }


                }
                else
                {

                    // Any other state with a check still selected shows the already-paid status.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                }


            }
        }

        /// <summary>
        /// Handles the terminal's result for an ordinary card payment. It posts the result with Pay
        /// and records the outcome for ProcessTerminalReady.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            // Result 1 returns before anything else, so the collected print lines stay for a later
            // result.
            if (msg.Result == 1)
            {
                return;
            }



            // One collected line becomes line2; with two or more, the first two become line1 and
            // line2 and the rest are dropped. Pay receives them in the order line2, line1.
            var printMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string line1 = null, line2 = null;
            if (printMessage != null && printMessage.Count > 0)
            {

                if (printMessage.Count == 1)
                {
                    line2 = printMessage[0];
                }
                else
                {
                    line1 = printMessage[0];
                    line2 = printMessage[1];
                }
            }

            // The lines are cleared before the early returns below, so they never carry over to a
            // later payment.
            Worker.SetSessionObject("PrintMessage", null);

            CheckInfo selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            CheckInfo lastTrasNxtInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (selectedCheck == null)
            {
                return;
            }
            // PROCESS PAYMENT

            if (msg.Result == 2)
            {
                Worker.SetSessionObject("LastCheckPaid", null);
                // Result 2 keeps the check selected, clears LastCheckPaid and LoyaltyCheck, and
                // sends nothing to the POS.
                Worker.SetSessionObject("SelectedCheck", selectedCheck);
                Worker.SetSessionObject("LoyaltyCheck", null);
                return;
            }





            // Pay is skipped when there is no cashier id or when "AmountPaid", set by
            // StartCardPayment, is 0.
            string cashierID = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierID))
            {
                return;
            }
            var spID = Worker.SalesPoint.ToString();
            int amountPaid = Worker.GetSessionObject<int>("AmountPaid");
            if (amountPaid == 0)
            {
                return;
            }


            // Both branches increment the sequence number, e.g. 4 becomes 5; a refused request
            // gives its number back below, so the retry sends it again.
            if (lastTrasNxtInfo != null && lastTrasNxtInfo.Id != "0" && selectedCheck.Id == lastTrasNxtInfo.Id)
            {
                selectedCheck.SequnceNbr++;
            }
            else
            {
                // Pay Request
                selectedCheck.SequnceNbr++;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            // The loyalty path passes "2" where this call passes "1"; the other literals are the
            // same in both calls.
            PaymentStatus paymentStatus = Worker.PosClient.Pay(cashierID, spID, Worker.TerminalId, Worker.CurrencyCode, selectedCheck.Id, Convert.ToString(amountPaid), line2, line1, "01", "1", sessionId, msg, selectedCheck.ReceiptNo, selectedCheck.SequnceNbr);
            // Connectivity is checked after the call and before paymentStatus is read. A lost
            // connection drops the selected check, and the next TERMINAL_READY shows the
            // connection error.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.CONNECTION_ERROR;
                return;
            }

            if (paymentStatus.Success)
            {
                PrintMsg checkPaidReceiptMsg;
                if (paymentStatus.AmountDue == 0)
                {
                    // PAID ALL BILL
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    // An AmountDue of 0 means the check is paid in full. GetECRReceipt returns
                    // null without a cashier id, and then the state skips the receipt step.
                    checkPaidReceiptMsg = GetECRReceipt(selectedCheck, paymentStatus.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", checkPaidReceiptMsg);
                    // The paid check becomes "LoyaltyCheck" for a following loyalty payment.
                    // LastCheckPaid keeps the same check with the terminal result attached.
                    Worker.SetSessionObject("LoyaltyCheck", selectedCheck);
                    selectedCheck.LocalMode = msg;
                    Worker.SetSessionObject("LastCheckPaid", selectedCheck);
                    Worker.SetSessionObject("SelectedCheck", null);
                    if (checkPaidReceiptMsg != null)
                    {
                        Worker.TransactionStates = TransactionStates.RECEIPT_READ;
                    }
                    else
                    {
                        if (IsLoyaltyEnabled)
                        {
                            Worker.PaymentSteps = PaymentSteps.PAYMENT;
                            Worker.TransactionStates = TransactionStates.LOYALTY_WAIT;
                        }
                        else
                        {
                            Worker.TransactionStates = TransactionStates.LOYALTY_PRINTED;
                        }
                    }


                }
                else
                {


                    // Partial payment: the check stays selected, is remembered with its new
                    // sequence number and gets the remaining amount. For example, a check due
                    // "5000" paid with 2000 becomes "3000" when the POS reports 3000. ProcessJson
                    // later compares entered amounts against it.
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);


                    // PARTIALLY PAID

                    var ecrReceipt = GetECRReceipt(selectedCheck, paymentStatus.PrintData);

                    Worker.SetSessionObject("SelectedCheckPrintData", ecrReceipt);

                    selectedCheck.PaymentDue = Convert.ToString(paymentStatus.AmountDue);

                    Worker.TransactionStates =
                        ecrReceipt != null ? TransactionStates.RECEIPT_PRINTED : TransactionStates.NEXT;

                    // The check is locked again for the remaining amount. On failure, a lost
                    // connection also drops the selected check; otherwise the lock error is shown.
                    // The state set above is kept either way.
                    if (!LockCheck(selectedCheck))
                    {

                        if (!Worker.PosClient.IsServerConnected)
                        {
                            Worker.SetSessionObject("SelectedCheck", null);
                            ShowConnectionError();
                        }
                        else
                        {
                            ShowCheckLockedError();
                        }

                    }
                }
            }
            else
            {
                // ERROR CASES
                if (paymentStatus.RespCode == "15")
                {
                    // UNSUPPORTED CURRENCY
                    selectedCheck.SequnceNbr--;
                    // Clears the pending receipt and the selected check, so the payment must start
                    // from a newly chosen check; the next TERMINAL_READY shows the currency error.
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);


                    Worker.TransactionStates = TransactionStates.UNSUPPORTED_CURRENCY;
                }
                else
                {
                    // CHECK ALREADY PAIED
                    selectedCheck.SequnceNbr--;
                    // Here the check stays selected; LastCheckPaid is cleared, and the next
                    // TERMINAL_READY shows the already-paid status.
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    Worker.SetSessionObject("LastCheckPaid", null);
                    Worker.TransactionStates = TransactionStates.RECEIPT_NOT_PRINTED;
                }

            }
        }

        /// <summary>
        /// Asks the POS for the loyalty amount of the check, stores the check and the returned
        /// status, and starts a terminal payment for that amount. LOYALTY_APPROVED then makes the
        /// next DISPLAY_TEXT send the card's BAN. Without a cashier id it returns and changes
        /// nothing.
        /// </summary>
        private void ProcessLoyaltyPayment(CheckInfo loyaltyCheckInfo)
        {



            string cashierID = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierID))
            {
                return;
            }
            var spID = Worker.SalesPoint.ToString();
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            var loyaltyPayment = Worker.PosClient.LoyaltyRequest(cashierID, spID,
                                                            Worker.TerminalId, loyaltyCheckInfo.Id, sessionId);
            Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            Worker.SetSessionObject("LoyaltyStatus", loyaltyPayment);
            StartLoyaltyPayment(loyaltyPayment.LoyaltyAmount.ToString());
            Worker.TransactionStates = TransactionStates.LOYALTY_APPROVED;

        }

        /// <summary>
        /// Follows ProcessLocalMode for the loyalty payment, but works on "LoyaltyCheck" and
        /// unlocks the check on each refused result. The state is set first, so every early return
        /// leaves LOYALTY_VOID_LOCAL_MODE_RESULT in place.
        /// </summary>
        public override void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            Worker.TransactionStates = TransactionStates.LOYALTY_VOID_LOCAL_MODE_RESULT;

            var printMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string line1 = null, line2 = null;
            if (printMessage != null && printMessage.Count > 0)
            {

                if (printMessage.Count == 1)
                {
                    line2 = printMessage[0];
                }
                else
                {
                    line1 = printMessage[0];
                    line2 = printMessage[1];
                }
            }
            Worker.SetSessionObject("PrintMessage", null);

            CheckInfo selectedCheck = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
            CheckInfo lastTrasNxtInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            if (selectedCheck == null)
            {
                return;
            }


            // Result 2 unlocks the check and restores it as both SelectedCheck and LoyaltyCheck.
            if (msg.Result == 2)
            {
                UnLockCheck(selectedCheck);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.SetSessionObject("SelectedCheck", selectedCheck);
                Worker.SetSessionObject("LoyaltyCheck", selectedCheck);
                return;
            }

            // Only results 0 and 3 continue; any other value unlocks the check and returns.
            if (msg.Result != 0 && msg.Result != 3)
            {
                //Unknown or cancelled
                UnLockCheck(selectedCheck);

                Worker.SetSessionObject("LastCheckPaid", null);
                return;
            }
            // Result 3 reaches Pay only when RejectionSource is "0"; with any other source the
            // check is unlocked and kept as LoyaltyCheck.
            if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                //Denied by card.
                UnLockCheck(selectedCheck);

                Worker.SetSessionObject("LoyaltyCheck", selectedCheck);


                return;
            }




            string cashierID = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierID))
            {
                return;
            }
            var spID = Worker.SalesPoint.ToString();
            int amountPaid = Worker.GetSessionObject<int>("AmountPaid");
            if (amountPaid == 0)
            {
                return;
            }

            // Same sequence handling as ProcessLocalMode: 4 becomes 5 before Pay and goes back to
            // 4 if the POS refuses.
            if (lastTrasNxtInfo != null && lastTrasNxtInfo.Id != "0" && selectedCheck.Id == lastTrasNxtInfo.Id)
            {
                selectedCheck.SequnceNbr++;
            }
            else
            {
                // Pay Request
                selectedCheck.SequnceNbr++;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            PaymentStatus paymentStatus = Worker.PosClient.Pay(cashierID, spID, Worker.TerminalId, Worker.CurrencyCode, selectedCheck.Id, Convert.ToString(amountPaid), line2, line1, "01", "2", sessionId, msg, selectedCheck.ReceiptNo, selectedCheck.SequnceNbr);


            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.CONNECTION_ERROR;
                return;
            }

            if (paymentStatus.Success)
            {
                // Full payment clears LoyaltyCheck, so the LOYALTY_WAIT branch cannot start a
                // second loyalty payment. With a receipt, the next TERMINAL_READY prints it and
                // then moves to LOYALTY_PRINTED.
                if (paymentStatus.AmountDue == 0)
                {
                    // PAID ALL BILL
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    var checkPaidReceiptMsg = GetECRReceipt(selectedCheck, paymentStatus.PrintData);



                    Worker.SetSessionObject("SelectedCheckPrintData", checkPaidReceiptMsg);
                    selectedCheck.LocalMode = msg;

                    Worker.SetSessionObject("LastCheckPaid", selectedCheck);
                    Worker.SetSessionObject("LoyaltyCheck", null);
                    Worker.TransactionStates = checkPaidReceiptMsg != null
                        ? TransactionStates.RECEIPT_PRINTED_VOID_LOCAL_MODE_RESULT
                        : TransactionStates.LOYALTY_PRINTED;
                }
                else
                {
                    // An amount still due after the loyalty payment produces the already-paid
                    // status with no receipt.
                    Worker.TransactionStates = TransactionStates.RECEIPT_NOT_PRINTED;

                }

            }
            else
            {
                // ERROR CASES
                if (paymentStatus.RespCode == "15")
                {
                    // UNSUPPORTED CURRENCY
                    selectedCheck.SequnceNbr--;
                    // Clears the pending receipt and the selected check before the currency error
                    // is shown.
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.UNSUPPORTED_CURRENCY;
                }
                else
                {
                    // CHECK ALREADY PAIED
                    selectedCheck.SequnceNbr--;
                    // The next TERMINAL_READY shows the already-paid status.
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    Worker.SetSessionObject("LastCheckPaid", null);
                    Worker.TransactionStates = TransactionStates.RECEIPT_NOT_PRINTED;
                }
            }



        }

        /// <summary>
        /// Handles the loyalty card read. Without loyaltyinfo2 or with a blank mid, the flow goes
        /// IDLE and the check is unlocked. Otherwise ChangeAmount asks the POS to recompute the due
        /// amount from the card data.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            string cashierID = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierID))
            {
                return;
            }
            var spID = Worker.SalesPoint.ToString();
            if (msg.CI.loyaltyinfo2 == null || msg.CI.loyaltyinfo2.mid.Trim() == "")
            {
                Worker.TransactionStates = TransactionStates.IDLE;
                UnLockCheck(selectedCheck);
                return;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            var customerChange = Worker.PosClient.ChangeAmount(cashierID, spID,
                                                            Worker.TerminalId, Worker.CurrencyCode, selectedCheck.Id,
                                                            Convert.ToString(selectedCheck.PaymentDue), msg.CI, sessionId, selectedCheck.ReceiptNo);

            // On success the check keeps the new due amount and the card data, and the amount
            // prompt opens in the NEW_AMOUNT step. A null or failed response unlocks the check,
            // navigates away and marks the terminal ERROR.
            if (customerChange != null && customerChange.Success)
            {
                selectedCheck.PaymentDue = customerChange.NewAmount.ToString();
                // ProcessTerminalReady requires this loyaltyInfo before it starts a loyalty
                // payment.
                selectedCheck.loyaltyInfo = new LoyatyCardData()
                {
                    cardInfo = msg.CI,
                    ChangeAmountResponse = customerChange
                };
                Worker.SetSessionObject("SelectedCheck", selectedCheck);
                Worker.PaymentSteps = PaymentSteps.NEW_AMOUNT;
                ShowEnterNewAmount();
                Worker.TransactionStates = TransactionStates.AMOUNT_SELECTED;
            }
            else
            {
                UnLockCheck(selectedCheck);
                Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                Worker.State = TerminalState.ERROR;
                Worker.TransactionStates = TransactionStates.IDLE;
            }



        }

        /// <summary>
        /// Handles replies to the number-capture screens; only the first result is read.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            var lastTrasNxtInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");

            if (msg.Da != null)
            {
                if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
                {
                    var result = msg.Da.T2Ra.Results.First();

                    // Type 998 with action 3 and one of these result ids leaves the payment screen
                    // for "Payment" or "CashierMenu".
                    if (msg.Da.Type == 998 && msg.Da.Action == 3 && (result.Id == 67 || result.Id == 69 || result.Id == 70 || result.Id == 71 || result.Id == 74))
                    {
                        Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                        return;
                    }

                    // A reply while UNKNOWN or IDLE, for example after the invalid-amount message,
                    // reopens the amount prompt.
                    if (Worker.TransactionStates == TransactionStates.UNKNOWN || Worker.TransactionStates == TransactionStates.IDLE)
                    {
                        ShowEnterNewAmount();
                        Worker.TransactionStates = TransactionStates.AMOUNT_SELECTED;
                    }
                    else
                    if (Worker.TransactionStates == TransactionStates.AMOUNT_SELECTED)
                    {
                        // With PaymentDue "3000", an entry of 3000 starts the payment, 3001 shows
                        // the invalid-amount message and sets UNKNOWN, and 0 restarts the step
                        // through Process(null). The value must parse as an int.
                        int amount = int.Parse(result.Value);
                        if (selectedCheck == null || amount <= 0)
                        {
                            Process(null); // ANY ERROR THEN RESTART
                        }
                        else if (amount > int.Parse(selectedCheck.PaymentDue))
                        {
                            ShowInvalidAmountMsg();
                            Worker.TransactionStates = TransactionStates.UNKNOWN;
                        }
                        else
                        {
                            StartCardPayment(result.Value);

                        }

                    }
                }
                else
                {
                    // A reply with no results returns to "Payment" when a check is selected, or to
                    // "CashierMenu" otherwise.
                    Worker.NavigateToCommand(selectedCheck == null ? "CashierMenu" : "Payment");
                }

            }



        }



        /// <summary>
        /// Stores the amount for ProcessLocalMode to report, then sends the card payment XML
        /// through the shared OnePayAtTable message handler.
        /// </summary>
        private void StartCardPayment(string amount)
        {
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));


            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs()
            {
                TerminalId = Worker.TerminalId,
                Object = Util.GenerateCardPayment(Worker.TerminalId,
                        OnePayAtTable.Instance.EcrId, amount, "48")
            });


        }




        #region Message to agent
        /// <summary>
        /// Sets UNKNOWN before sending, so callers that want AMOUNT_SELECTED assign it after the
        /// call. The prompt uses Min 1 and Max 8, with the currency exponent and mode read from
        /// settings.
        /// </summary>
        private void ShowEnterNewAmount()
        {
            Worker.TransactionStates = TransactionStates.UNKNOWN;

            var data = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = (int)DeviceAttributType.NUMBER_CAPTURE,
                    Action = (int)Ra2TAction.CONFIGURE,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                            {
                                new Query(){
                                    Id=(int)ButtonTitle.NUMBER_CAPTURE,
                                    Exp=OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyExponent"),
                                    Currmode=OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyMode"),
                                    Mode=(int)NumberCaptureMode.PROMPT_1,
                                    Target=1,
                                    Max=8,
                                    Min=1,
                                }
                                }
                    }
                }


            };




            // RANGE - SET NEW AMOUNT
            Worker.SendJson(data);


        }


        /// <summary>
        /// Returns null without a cashier id, and callers treat null as "no receipt" when they
        /// choose the next state.
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check, string printData)
        {
            string cashierID = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierID))
            {
                return null;
            }

            var spID = Worker.SalesPoint.ToString();
            return Worker.PosClient.GetECRReceipt(cashierID, spID, Worker.TerminalId, check.Id, printData);


        }



        /// <summary>
        /// Sends the invalid-amount status with a Time of 30 and leaves the state to the caller.
        /// </summary>
        private void ShowInvalidAmountMsg()
        {
            var data = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = (int)DeviceAttributType.NUMBER_CAPTURE,
                    Action = (int)Ra2TAction.CONFIGURE,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                            new Query(){Id=(int)StatusMessagesId.INVALID_AMOUNT_ENTERED_TRY_AGAIN,
                                Mode=5,
                                Target=1,
                                Max=8,
                                Min=1,
                                Time=30,
                            }}
                    }
                }


            };



            Worker.SendJson(data);
        }

        /// <summary>
        /// Builds an amount list screen from the given title and options, with custom numbering and
        /// a Time of 0.
        /// </summary>
        private void ShowNewAmount(string title, string[] options)
        {
            var data = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = (int)DeviceAttributType.AMOUNT_INFORMATION,
                    Action = (int)Ra2TAction.ACTIVATE_BUTTONS,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                            {
                                new Query(){
                                    Id=(int)ButtonTitle.AMOUNT_INFORMATION,
                                    Time=0,
                                    Numbering=(int)AmountNumbering.CUSTOM,
                                     Mode=(int)AmountDisplayingType.LIST,
                                    Target=1,
                                    Title= title,
                                    Options =options
                        } }

                    }
                }


            };




            Worker.SendJson(data);




        }
        #endregion


    }
}
