/*
 * Runs one cash payment on the terminal as a state machine, with an optional loyalty step before
 * and after it. Process is called with null to start or resume, and with agent messages after
 * that. Between calls, all state lives on Worker: PaymentSteps, TransactionStates and session
 * objects such as "SelectedCheck", "LoyaltyCheck", "LastTrasNxtInfo", "PrintMessage" and
 * "SelectedCheckPrintData". A typical path reads a loyalty card and applies a discount through
 * ChangeAmount, then prompts for an amount and pays it through PosClient.Pay. It then prints a
 * receipt and can start a loyalty payment whose local-mode result is paid through Pay again. Most
 * steps set a pending TransactionStates value and return, and ProcessTerminalReady uses that value
 * to choose the next step when the terminal reports ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using Newtonsoft.Json;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Keeps no fields of its own, so every value that must outlive one message is written to
    /// Worker or its session store.
    /// </summary>
    class CashPaymentCommand : BaseCommand
    {
        #region Constructors
        public CashPaymentCommand(string name, string step, ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }
        #endregion

        #region BaseCommand implentation

        /// <summary>
        /// A null message means "start or resume" and is routed by PaymentSteps. A non-null message
        /// is routed by its type, and types not listed in the switch are ignored after logging.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            // Set on every call before logging, so the logged state always reads
            // ProcessingTransaction.
            Worker.State = TerminalState.ProcessingTransaction;
            Worker.LogCommandActivity(nameof(CashPaymentCommand), "Process", message?.Type.ToString() ?? "",
                ", State--" +Worker.State +
                ", PaymentSteps--"+ Worker.PaymentSteps +
                ", TransactionState--"+Worker.TransactionStates+
                ", Message--"+ message);

            if (message == null)
            {
                switch (Worker.PaymentSteps)
                {
                    // First entry into the command. With loyalty enabled the card is read before
                    // any amount is asked for; without it, the amount prompt is shown at once.
                    case PaymentSteps.None:
                        if (IsLoyaltyEnabled)
                        {
                            // Set before GetCardInfo so that the card reply, which comes back as
                            // JSON, is parsed as CardInfoMsg in the Json case below.
                            Worker.TransactionStates = TransactionStates.GetLoyaltyCard;
                            GetCardInfo();
                        }
                        else
                        {
                            ShowEnterNewAmount();
                            // The entered amount comes back as a later JSON message, and
                            // ProcessJson(DeviceAttribute) only pays while this state is set.
                            Worker.TransactionStates = TransactionStates.CashPaymentPending;
                        }
                        break;
                    // The discount has already been applied by ProcessJson(CardInfoMsg), so only
                    // the amount prompt is needed.
                    case PaymentSteps.LoyaltyDiscount:
                        ShowEnterNewAmount();
                        Worker.TransactionStates = TransactionStates.CashPaymentPending;
                        break;
                    case PaymentSteps.LoyaltyPayment:
                        // Resumes the loyalty step with the check that StartCashPayment or
                        // ProcessLoyaltyPayment stored under "LoyaltyCheck".
                        CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
                        ProcessLoyaltyPayment(loyaltyCheckInfo);
                        break;
                }
                return;
            }

            switch (message.Type)
            {
                case MessageType.Json:
                    // The same message type carries two payloads, so the current state picks the
                    // one to parse: card info only while GetLoyaltyCard is set, and otherwise a
                    // device attribute reply from a prompt or button screen.
                    if (Worker.TransactionStates == TransactionStates.GetLoyaltyCard)
                    {
                        CardInfoMsg cardInfoMsg =
                           Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                        ProcessJson(cardInfoMsg);
                    }
                    else
                    {
                        DeviceAttribute deviceAttribute =
                            Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);

                        ProcessJson(deviceAttribute);
                    }

                    break;
                case MessageType.PrintText:
                    // Print text is only collected here; ProcessLoyaltyLocalMode reads it later as
                    // the reward and last loyalty messages.
                    ProcessPrintText(message.Dfs13PrintText);
                    break;
                case MessageType.LocalMode:
                    // The loyalty handler runs only when both the step and the state show a
                    // loyalty payment in progress; every other local-mode result goes to
                    // ProcessLocalMode.
                    if (Worker.PaymentSteps == PaymentSteps.LoyaltyPayment &&
                         Worker.TransactionStates == TransactionStates.CashLoyaltyPaymentPending)
                    {
                        ProcessLoyaltyLocalMode(message.Dfs13LocalMode);
                    }
                    else
                    {
                        ProcessLocalMode(message.Dfs13LocalMode);
                    }
                    break;
                case MessageType.TerminalReady:
                    // Terminal-ready messages advance the flow through whatever pending state an
                    // earlier step left behind.
                    ProcessTerminalReady();
                    break;
                case MessageType.DisplayText:
                    ProcessDisplayText();
                    break;
            }
        }

        /// <summary>
        /// Acts only in the LoyaltyStatus state, which ProcessLoyaltyPayment sets after
        /// StartLoyaltyPayment. It queues the card data, clears the stored status and moves to
        /// CashLoyaltyPaymentPending, so the next LocalMode message goes to
        /// ProcessLoyaltyLocalMode.
        /// </summary>
        private void ProcessDisplayText()
        {
            if (Worker.TransactionStates == TransactionStates.LoyaltyStatus)
            {
                // Stored by ProcessLoyaltyPayment, which returns before storing it when no cashier
                // id is set.
                LoyaltyRequestStatus loyaltyRequestStatus = Worker.GetSessionObject<LoyaltyRequestStatus>("LoyaltyStatus");
                QueueTransferCardData(loyaltyRequestStatus.BAN, "0000");
                Worker.SetSessionObject("LoyaltyStatus", null);
                Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentPending;
            }
        }

        private void ProcessPrintText(ReceivedText msg)
        {
            // Texts build up across messages. For example, two print texts "A" then "B" give the
            // list ["A","B"], which ProcessLoyaltyLocalMode later uses as reward "A" and last
            // message "B".
            IList<string> printMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            if (printMessage == null)
                printMessage = new List<string>();

            printMessage.Add(msg.Text);
            // Written back so the list created on the first text is kept for the next one.
            Worker.SetSessionObject("PrintMessage", printMessage);
        }

        /// <summary>
        /// Checks states in a fixed order; the first matching block decides the result and most of
        /// them return. Besides terminal-ready messages, StartCashPayment also calls this directly
        /// when no receipt was sent, because then no ready message would follow a print.
        /// </summary>
        private void ProcessTerminalReady()
        {
            // Receipt that ProcessLoyaltyLocalMode stores after a loyalty payment is fully paid.
            PrintMsg printMsg = Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");
            CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");

            if (Worker.TransactionStates == TransactionStates.PrintScreenLoyaltyMessageLastPending ||
                Worker.TransactionStates == TransactionStates.PrintScreenLoyaltyAmountPending ||
                Worker.TransactionStates == TransactionStates.PrintScreenLoyaltyRewardPending)
            {
                // The receipt is sent once and then cleared, so a later ready in the same state
                // does not print it again.
                if (printMsg != null)
                {
                    Worker.SendJson(printMsg);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }
                // A partial payment moves to CashScreenMessagePending. If a receipt was just sent,
                // the next ready finishes the step. If no receipt was sent, control falls through
                // within this call to the CashScreenMessagePending check below and navigates at
                // once.
                if (Worker.TransactionStates == TransactionStates.PrintScreenLoyaltyAmountPending)
                {
                    Worker.TransactionStates = TransactionStates.CashScreenMessagePending;

                    if (printMsg != null)
                        return;
                }
                else if (Worker.TransactionStates == TransactionStates.PrintScreenLoyaltyRewardPending)
                {
                    // Same pattern for a finished loyalty payment: without a receipt it falls
                    // through to the completion block further down in this call.
                    Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentCompleteReady;
                    if (printMsg != null)
                        return;
                }
                else if (IsLoyaltyEnabled)
                {
                    // For the remaining print state, loyalty enabled moves to the loyalty payment
                    // step. The next ready then starts it through the check below, provided the
                    // loyalty check carries loyaltyInfo.
                    Worker.PaymentSteps = PaymentSteps.LoyaltyPayment;
                    Worker.TransactionStates = TransactionStates.GetCheckInfoForLoyaltyPending;
                    return;
                }
                else
                {
                    Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentCompleteReady;
                    return;
                }
            }

            // Runs only for a check that has loyaltyInfo, which ProcessJson(CardInfoMsg) sets
            // after a successful ChangeAmount. A check without it falls through to the later
            // checks.
            if (Worker.TransactionStates == TransactionStates.GetCheckInfoForLoyaltyPending &&
                loyaltyCheckInfo != null && loyaltyCheckInfo.loyaltyInfo != null)
            {
                ProcessLoyaltyPayment(loyaltyCheckInfo);
                return;
            }

            if (Worker.TransactionStates == TransactionStates.ErrorInvalidCurrencyMsgPending)
            {
                // The error screen is shown now, and the state falls back so that the following
                // ready either ends the step (LoyaltyDiscount) or retries the loyalty check.
                ShowInvalidCurrency();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.LoyaltyDiscount
                             ? TransactionStates.None
                             : TransactionStates.GetCheckInfoForLoyaltyPending;
                return;
            }

            if (Worker.TransactionStates == TransactionStates.ErrorConnectionMsgPending)
            {
                // Same fallback as the invalid-currency case, but with the connection error
                // screen.
                ShowConnectionError();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.LoyaltyDiscount
                             ? TransactionStates.None
                             : TransactionStates.GetCheckInfoForLoyaltyPending;
                return;
            }

            // Cleared after a full payment or a server error, so null here makes navigation go to
            // "CashierMenu" rather than "Payment".
            CheckInfo checkInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");

            if (Worker.TransactionStates == TransactionStates.CashScreenMessagePending)
            {
                Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                Worker.TransactionStates = TransactionStates.None;
                return;
            }

            if (Worker.TransactionStates == TransactionStates.CashLoyaltyPaymentMessagePending)
            {
                // Shows the status and falls back the same way as the error cases above.
                ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.LoyaltyDiscount
                  ? TransactionStates.None
                  : TransactionStates.GetCheckInfoForLoyaltyPending;
                return;
            }

            // Completion point. For example, with no selected check, a cashier menu with exactly
            // one feature and "SelectedSalesPointCheckCount" of "2", the session ends through
            // AdminFinish. With three checks or two features, it navigates to the cashier menu
            // instead.
            if (checkInfo == null || Worker.TransactionStates == TransactionStates.CashLoyaltyPaymentCompleteReady)
            {
                string totalCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
                ScriptCommand cashierScript = Worker.GetCommandConfig("CashierMenu");

                if (checkInfo ==null && cashierScript.Settings.Features.Count == 1
                    && int.Parse(totalCheckCount) <= 2)
                {
                    if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                    {
                        // With REMEMBER_ME, the stored "AutoLogin" entry is cleared before the
                        // session ends.
                        Worker.SetSessionObject("AutoLogin", null);
                    }
                    Worker.AdminFinish();
                }
                else
                {
                    Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                }
            }
            else
            {
                // Any other state that still has a selected check shows this status screen.
                ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
            }
        }

        /// <summary>
        /// Asks the server for the loyalty status of the check, stores the check and the status in
        /// the session, and starts the terminal loyalty payment for LoyaltyAmount. Without a
        /// cashier id it returns before any request, and nothing is stored.
        /// </summary>
        private void ProcessLoyaltyPayment(CheckInfo loyaltyCheckInfo)
        {
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
                return;

            string salesPoint = Worker.SalesPoint.ToString();
            string sessionId = Worker.GetSessionObject<string>("SessionId");
           
            LoyaltyRequestStatus loyaltyStatus = Worker.PosClient.LoyaltyRequest(cashierId, salesPoint, Worker.TerminalId, loyaltyCheckInfo.Id, sessionId);

            // Stored before StartLoyaltyPayment so that ProcessDisplayText and
            // ProcessLoyaltyLocalMode can find both objects when their messages arrive.
            Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            Worker.SetSessionObject("LoyaltyStatus", loyaltyStatus);
            StartLoyaltyPayment(loyaltyStatus.LoyaltyAmount.ToString());
            // Set last; the DisplayText message that follows is handled only in this state.
            Worker.TransactionStates = TransactionStates.LoyaltyStatus;
        }

        public override void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            // Set first so that the early returns and the retry paths leave the flow waiting for
            // another loyalty local-mode result.
            Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentPending;
            IList<string> printMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string rewardMessage = null, lastLoyaltyMessage = null;
            // One collected text becomes the last message only. Two or more put the first into the
            // reward and the second into the last message, and any further texts are dropped.
            if (printMessage != null && printMessage.Count > 0)
            {
                if (printMessage.Count == 1)
                    lastLoyaltyMessage = printMessage[0];
                else
                {
                    rewardMessage = printMessage[0];
                    lastLoyaltyMessage = printMessage[1];
                }
            }

            // Cleared on every result so that the next payment starts with an empty list.
            Worker.SetSessionObject("PrintMessage", null);

            CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
            CheckInfo lastTransactionInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");

            // With no loyalty check, nothing further happens; the print list has already been
            // cleared.
            if (loyaltyCheckInfo == null)
                return;

            // Result 2 returns the check to the selected slot and keeps the loyalty check. Any
            // other non-zero result except 3 only unlocks the check. Result 3 with a non-"0"
            // rejection source keeps the loyalty check for another try. Only 0, or 3 from source
            // "0", goes on to the server payment.
            if (msg.Result == 2)
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.SetSessionObject("SelectedCheck", loyaltyCheckInfo);
                Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            }
            else if (msg.Result != 0 && msg.Result != 3)
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
            }
            else if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            }
            else
            {
                string cashierId = Worker.GetSessionObject<string>("CashierId");
                if (string.IsNullOrEmpty(cashierId))
                    return;

                string salesPoint = Worker.SalesPoint.ToString();
                // An AmountPaid of 0 stops here, before any server call, leaving the state set at
                // the top of this method.
                int amountPaid = Worker.GetSessionObject<int>("AmountPaid");
                
                if (amountPaid == 0)
                    return;

                // The sequence number goes up by one on either branch before Pay, and the failure
                // branches below set it back by one.
                if (lastTransactionInfo != null && lastTransactionInfo.Id != "0" && 
                    loyaltyCheckInfo.Id == lastTransactionInfo.Id)
                {
                    loyaltyCheckInfo.SequnceNbr = loyaltyCheckInfo.SequnceNbr + 1;
                }
                else
                {
                    loyaltyCheckInfo.SequnceNbr = loyaltyCheckInfo.SequnceNbr + 1;
                }
                
                string sessionId = Worker.GetSessionObject<string>("SessionId");
                // Unlike StartCashPayment, this call passes the collected loyalty texts, "2" and
                // the local-mode result itself.
                PaymentStatus result = Worker.PosClient.Pay(cashierId, salesPoint, Worker.TerminalId,
                    Worker.CurrencyCode, loyaltyCheckInfo.Id, Convert.ToString(amountPaid),
                    lastLoyaltyMessage, rewardMessage, "01", "2", sessionId, msg,
                    loyaltyCheckInfo.ReceiptNo, loyaltyCheckInfo.SequnceNbr); 
                // Connection is checked before the result is read. Clearing SelectedCheck and
                // setting the error state makes the next ready show the connection error.
                if (!Worker.PosClient.IsServerConnected)
                {
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.ErrorConnectionMsgPending;
                    return;
                }

                if (result.Success)
                {
                    // An AmountDue of 0 means fully paid. The receipt is stored so that the next
                    // ready prints it under PrintScreenLoyaltyRewardPending; without a receipt the
                    // state goes straight to completion.
                    if (result.AmountDue == 0)
                    {
                        Worker.SetSessionObject("LastTrasNxtInfo", null);
                        PrintMsg printMsg = GetECRReceipt(loyaltyCheckInfo, result.PrintData);
                        Worker.SetSessionObject("SelectedCheckPrintData", printMsg);
                        // The local-mode result is kept on the check saved as "LastCheckPaid".
                        loyaltyCheckInfo.LocalMode = msg;
                        Worker.SetSessionObject("LastCheckPaid", loyaltyCheckInfo);
                        Worker.SetSessionObject("LoyaltyCheck", null);

                        Worker.TransactionStates = printMsg != null ? TransactionStates.PrintScreenLoyaltyRewardPending : TransactionStates.CashLoyaltyPaymentCompleteReady;
                    }
                    else
                    {
                        // Money still due leads to the status message on the next ready.
                        Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentMessagePending;
                    }
                }
                else
                {
                    // A RespCode of "15" clears the selected check and any stored receipt, so the
                    // next ready shows the invalid-currency screen.
                    if (result.RespCode == "15")
                    {
                        // On failure the sequence number is set back by one so the next attempt
                        // reuses the number this one took.
                        loyaltyCheckInfo.SequnceNbr--;
                        Worker.SetSessionObject("LastTrasNxtInfo", loyaltyCheckInfo);
                        Worker.SetSessionObject("SelectedCheckPrintData", null);
                        Worker.SetSessionObject("SelectedCheck", null);
                        Worker.TransactionStates = TransactionStates.ErrorInvalidCurrencyMsgPending;
                    }
                    else
                    {
                        // Any other failure also rolls the number back and keeps the check as
                        // "LastTrasNxtInfo"; the next ready shows the status message.
                        loyaltyCheckInfo.SequnceNbr--;
                        Worker.SetSessionObject("LastTrasNxtInfo", loyaltyCheckInfo);
                        Worker.SetSessionObject("LastCheckPaid", null);
                        Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentMessagePending;
                    }
                }
            }
        }

        #endregion

        #region Process JSON Messages

        /// <summary>
        /// Applies the loyalty card discount. It sends the current PaymentDue to ChangeAmount and,
        /// on success, writes the new amount back and moves to the amount prompt.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            CheckInfo checkInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
                return;

            string salesPoint = Worker.SalesPoint.ToString();

            // A missing loyaltyinfo2 or a blank mid is treated as "no card": the state is reset
            // and the check is unlocked without any server call.
            if (msg.CI.loyaltyinfo2 == null || msg.CI.loyaltyinfo2.mid.Trim() == "")
            {
                Worker.TransactionStates = TransactionStates.None;
                UnLockCheck(checkInfo);
                return;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            ChangeAmountResponse response = Worker.PosClient.ChangeAmount(cashierId,
                salesPoint, Worker.TerminalId, Worker.CurrencyCode,
                checkInfo.Id, Convert.ToString(checkInfo.PaymentDue),  
                msg.CI, sessionId, checkInfo.ReceiptNo);

            if (response != null && response.Success)
            {
                // PaymentDue takes the server's NewAmount. The attached loyaltyInfo is what
                // ProcessTerminalReady later requires before it starts the loyalty payment.
                checkInfo.PaymentDue = response.NewAmount.ToString();
                checkInfo.loyaltyInfo = new LoyatyCardData
                {
                    cardInfo = msg.CI,
                    ChangeAmountResponse = response
                };

                Worker.SetSessionObject("SelectedCheck", checkInfo);

                // LoyaltyDiscount changes later behaviour: Process(null) skips the card read, and
                // the error fallbacks reset to None.
                Worker.PaymentSteps = PaymentSteps.LoyaltyDiscount;
                ShowEnterNewAmount();
                Worker.TransactionStates = TransactionStates.CashPaymentPending;
            }
            else
            {
                // A null or failed response unlocks the check, navigates away and marks the
                // terminal Disconnected.
                UnLockCheck(checkInfo);
                Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                Worker.State = TerminalState.Disconnected;
                Worker.TransactionStates = TransactionStates.None;
            }
        }

        /// <summary>
        /// Handles a reply from the amount prompt or a button screen, and only the first result is
        /// used. A reply with no results is taken as a cancel.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            CheckInfo checkInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            CheckInfo lastTransactionInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");

            if (msg.Da == null)
                return;

            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null
                && msg.Da.T2Ra.Results.Any())
            {
                var responseChoice = msg.Da.T2Ra.Results.First();

                // For this type and action pair, any of the listed result ids leaves the command
                // at once, before the state checks.
                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    if (responseChoice.Id == 67 || responseChoice.Id == 69 ||
                        responseChoice.Id == 70 || responseChoice.Id == 71 || responseChoice.Id == 74)
                    {
                        Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                        return;
                    }
                }

                if (Worker.TransactionStates == TransactionStates.CashPaymentPending)
                {
                    // Parsed as an int only to test it; the original string is what goes to Pay.
                    // For example, "0" re-enters Process(null), which re-prompts under
                    // LoyaltyDiscount or starts over under None.
                    int amount = int.Parse(responseChoice.Value);
                    // If Check not selected. Simulate process to navigate cachier menu.
                    if (checkInfo == null || amount <= 0)
                    {
                        Process(null);
                        return;
                    }
                    // Payment
                    StartCashPayment(responseChoice.Value);
                }
                else if (Worker.TransactionStates == TransactionStates.GetCheckInfoForLoyaltyPending)
                {
                    // In the loyalty-pending state, the stored loyalty check replaces the selected
                    // one for this request.
                    checkInfo = Worker.GetSessionObject<CheckInfo>("LoyaltyCheck");
                    ProcessLoyaltyPayment(checkInfo);
                }
            }
            else // Cancel
            {
                Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
            }
        }
        #endregion


        #region Cash Payment Specific

        /// <summary>
        /// Returns null when no cashier id is set; callers treat null the same as "no receipt to
        /// print".
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check, string printData)
        {
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
                return null;

            string salesPoint = Worker.SalesPoint.ToString();
            return Worker.PosClient.GetECRReceipt(cashierId, salesPoint, Worker.TerminalId, check.Id, printData);
        }

        /// <summary>
        /// Pays the entered amount against the selected check, then picks the next state from the
        /// server result. It returns silently when there is no selected check or no cashier id.
        /// </summary>
        private void StartCashPayment(string amount)
        {
            CheckInfo checkInfo = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            CheckInfo lastTransactionInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            
            if (checkInfo == null)
                return;

            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
                return;

            string salesPoint = Worker.SalesPoint.ToString();
           
            // The sequence number goes up by one on either branch before Pay, and the failure path
            // below sets it back by one.
            if (lastTransactionInfo != null && lastTransactionInfo.Id != "0" 
                && checkInfo.Id == lastTransactionInfo.Id)
            { 
                checkInfo.SequnceNbr = checkInfo.SequnceNbr + 1;
            }
            else
            { 
                checkInfo.SequnceNbr = checkInfo.SequnceNbr + 1;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
                        
            // Cash payments pass empty loyalty texts, "1" and "05", where the loyalty payment
            // passes its own values.
            PaymentStatus result = Worker.PosClient.Pay(cashierId, salesPoint, Worker.TerminalId,
                Worker.CurrencyCode, checkInfo.Id, amount, string.Empty, string.Empty, "01",
                "1", null, sessionId, "05", 
                checkInfo.ReceiptNo, checkInfo.SequnceNbr);

            // Unlike the loyalty path, the connection error is shown here at once, and the state
            // moves to ErrorScreenMessagePending.
            if (!Worker.PosClient.IsServerConnected )
            {
                Worker.SetSessionObject("SelectedCheck", null);
                ShowConnectionError();
                Worker.TransactionStates = TransactionStates.ErrorScreenMessagePending;
                return;
            }

            if (result.Success)
            {
                // Fully paid: the receipt is sent at once, and the check moves from
                // "SelectedCheck" to "LoyaltyCheck" so that the optional loyalty step can use it.
                if (result.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    PrintMsg printMsg = GetECRReceipt(checkInfo, result.PrintData);
                 
                    if (printMsg != null)
                    {
                        Worker.SendJson(printMsg);
                    }
                    
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.SetSessionObject("LoyaltyCheck", checkInfo);
                    
                    if (IsLoyaltyEnabled)
                    {
                        Worker.PaymentSteps = PaymentSteps.LoyaltyPayment;
                        Worker.TransactionStates = TransactionStates.GetCheckInfoForLoyaltyPending;
                    }
                    else
                    { 
                        Worker.TransactionStates = TransactionStates.CashLoyaltyPaymentCompleteReady;
                    }

                    // Without a receipt no print-ready message will come, so the next step runs
                    // now.
                    if (printMsg == null)
                    { 
                        ProcessTerminalReady();
                    }
                    
                }
                else
                {
                    // Partial payment keeps the check as "LastTrasNxtInfo" and lowers PaymentDue
                    // to the remainder; for example, an AmountDue of 2000 makes PaymentDue "2000".
                    Worker.SetSessionObject("LastTrasNxtInfo", checkInfo);
                    PrintMsg printMsg = GetECRReceipt(checkInfo, result.PrintData);
                    checkInfo.PaymentDue = Convert.ToString(result.AmountDue);

                    if (printMsg != null)
                    {
                        Worker.SendJson(printMsg);
                        // After this ready, ProcessTerminalReady moves to CashScreenMessagePending
                        // and waits for one more ready before it navigates.
                        Worker.TransactionStates = TransactionStates.PrintScreenLoyaltyAmountPending;
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.CashScreenMessagePending;
                        // No receipt, so ProcessTerminalReady navigates in this same call.
                        ProcessTerminalReady();
                    }
                }

            }
            else
            {
                if (result.RespCode == "15")
                {

                    // The "15" path clears the selected check and receipt data, shows the
                    // invalid-currency screen at once, and does not change the sequence number.
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.CashScreenMessagePending;
                    ShowInvalidCurrency();
                    return;
                }

                // On failure the sequence number used is rolled back by one so a retry reuses it.
                checkInfo.SequnceNbr--;
                // Kept so that a retry on the same check can be matched against "LastTrasNxtInfo".
                Worker.SetSessionObject("LastTrasNxtInfo", checkInfo);
                Worker.SetSessionObject("SelectedCheckPrintData", null);
                Worker.TransactionStates = TransactionStates.CashScreenMessagePending;
                ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED); 
            }
        }
        #endregion

        #region LDS13 Messages
        /// <summary>
        /// Sends the number-capture prompt. Exponent and currency mode come from OnePayAtTable
        /// settings, and Min 1 and Max 8 are passed as given. The entered value comes back as a
        /// JSON DeviceAttribute, handled by ProcessJson(DeviceAttribute).
        /// </summary>
        private void ShowEnterNewAmount()
        {
            DeviceAttribute message = new DeviceAttribute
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
                            new Query {
                                Id = (int)ButtonTitle.NUMBER_CAPTURE,
                                Exp = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyExponent"),
                                Currmode = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyMode"),
                                Mode = (int)NumberCaptureMode.PROMPT_1,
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
        /// Has the same shape as the amount prompt, but carries the invalid-amount status id, Mode
        /// 5 and Time 30, and sets no currency settings.
        /// </summary>
        private void ShowInvalidAmountMsg()
        {
            DeviceAttribute message = new DeviceAttribute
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
                            new Query {
                                Id = (int)StatusMessagesId.INVALID_AMOUNT_ENTERED_TRY_AGAIN,
                                Mode = 5,
                                Target = 1,
                                Max = 8,
                                Min = 1,
                                Time = 30
                            }
                        }
                    }
                }
            }; 

            Worker.SendJson(message);
        }

        /// <summary>
        /// Sends an amount-information screen that shows the given title and options as a list with
        /// custom numbering and a Time of 0.
        /// </summary>
        private void ShowNewAmount(string title, string[] options)
        {
            DeviceAttribute message = new DeviceAttribute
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
                            new Query {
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
            Worker.SendJson(message); 
        }
      
        #endregion
    }
}
