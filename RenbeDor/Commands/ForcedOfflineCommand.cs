/*
 * Runs a pay-at-table payment flow on the terminal while the worker is in forced-offline mode.
 * Process first sets that state. It then either resumes from the current PaymentSteps (when called
 * with no message) or sends each incoming terminal message to a handler. Amount prompts come back
 * as device-attribute JSON and start a card payment. The terminal's local-mode result then
 * triggers a Pay call to the POS client, and the outcome is recorded as a TransactionStates value
 * plus session objects. The next TerminalReady message acts on that value: it prints a receipt,
 * shows an error, starts the loyalty step or moves to another command. Handlers share state only
 * through Worker's TransactionStates, PaymentSteps and named session objects such as
 * "SelectedCheck", "LoyaltyCheck", "PrintMessage" and "LastTrasNxtInfo", so the order in which
 * messages arrive decides every branch.
 */
using RenbeDor.Models;
using System;
using RenbeDor.Interfaces;
using System.Collections.Generic;
using RenbeDor.Models.Messages;
using System.Linq;
using RenbeDor.Models.PayAtTable;
using RenbeDor.Common.Enum;
using Newtonsoft.Json;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Holds no fields of its own; all flow state lives on Worker, so it survives between the
    /// separate Process calls that each message causes.
    /// </summary>
    class ForcedOfflineCommand : BaseCommand
    {
        public ForcedOfflineCommand(string name, string step, ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// Forces the ForceOffline state before any branch runs, so every call leaves the worker in
        /// that state. This includes the Process(null) re-entry made by
        /// ProcessJson(DeviceAttribute). The log line uses null-conditional access, so a null
        /// message is logged without throwing.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            Worker.State = TerminalState.ForceOffline;
            Worker.LogCommandActivity("ForcedOfflineCommand", "Process", message?.Type.ToString(), ", State--" + Worker.State.ToString() + ", PaymentSteps--" + Worker.PaymentSteps.ToString() + ", TransactionState--" + Worker.TransactionStates.ToString() + ", Message--" + message?.ToString());
            // A null message means re-entry without terminal input; the current PaymentSteps
            // chooses what to resume, and steps not listed here do nothing.
            if (message == null)
            {
                switch (Worker.PaymentSteps)
                {
                    case PaymentSteps.ENTER_NEW_AMOUNT:
                        // The state is set to GET_CARD_INFO before the request goes out, so the
                        // card-info reply, which arrives as Dfs13JsonReceived, is parsed as
                        // CardInfoMsg.
                        if (IsLoyaltyEnabled)
                        {
                            Worker.TransactionStates = TransactionStates.GET_CARD_INFO;
                            GetCardInfo();
                        }
                        else
                        {
                            // ShowEnterNewAmount sets ASK_PAYMENT_AMOUNT itself, and the next line
                            // overwrites it with AMOUNT_PAID. As a result, the typed amount is
                            // handled by the AMOUNT_PAID branch of ProcessJson(DeviceAttribute).
                            ShowEnterNewAmount();
                            Worker.TransactionStates = TransactionStates.AMOUNT_PAID;
                        }
                        break;
                    case PaymentSteps.SHOW_INSERT_NEW_CARD_AMOUNT:
                        ShowEnterNewAmount();
                        Worker.TransactionStates = TransactionStates.AMOUNT_PAID;
                        break;
                    case PaymentSteps.FIRST_CARD_PAYMENT_WITH_LOYALTY:
                        // ProcessLoyaltyPayment reads the Id of this stored check, so
                        // "LoyaltyCheck" has to be present whenever this step is resumed.
                        Models.PayAtTable.CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("LoyaltyCheck");
                        ProcessLoyaltyPayment(loyaltyCheckInfo);
                        break;
                }
            }
            else
            {
                switch (message.Type)
                {
                    // One message type carries two JSON shapes, and only TransactionStates tells
                    // them apart. The state must therefore be GET_CARD_INFO exactly while card
                    // info is expected; otherwise the payload is read as a DeviceAttribute.
                    case MessageType.Dfs13JsonReceived:
                        if (Worker.TransactionStates == TransactionStates.GET_CARD_INFO)
                        {
                            CardInfoMsg cardInfoMsg = Common.Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                            ProcessJson(cardInfoMsg);
                        }
                        else
                        {
                            DeviceAttribute deviceAttribute = Common.Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                            ProcessJson(deviceAttribute);
                        }
                        break;
                    // Printed lines are only collected here; they are consumed by the next
                    // local-mode result.
                    case MessageType.Dfs13PrintText:
                        ProcessPrintText(message.Dfs13PrintText);
                        break;
                    case MessageType.Dfs13LocalMode:
                        // The loyalty handler is used only when both the step and the state mark a
                        // loyalty card payment, and it calls Pay with "2" in place of "1". Any
                        // other combination goes to ProcessLocalMode.
                        if (Worker.PaymentSteps == PaymentSteps.FIRST_CARD_PAYMENT_WITH_LOYALTY && Worker.TransactionStates == TransactionStates.CARD_PAYMENT_WITH_LOYALTY)
                        {
                            ProcessLoyaltyLocalMode(message.Dfs13LocalMode);
                        }
                        else
                        {
                            ProcessLocalMode(message.Dfs13LocalMode);
                        }
                        break;
                    case MessageType.TerminalReady:
                        ProcessTerminalReady();
                        break;
                    case MessageType.Dfs13DisplayText:
                        ProcessDisplayText();
                        break;
                    // Other message types are ignored and change nothing beyond the forced-offline
                    // state set above.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Acts only after ProcessLoyaltyPayment has set SHOW_LOYALTY_CARD_OFFLINE_CHECK. It queues
        /// card data using the BAN from the stored loyalty status, clears that status and moves to
        /// CARD_PAYMENT_WITH_LOYALTY. Together with the FIRST_CARD_PAYMENT_WITH_LOYALTY step, that
        /// state routes the next local-mode result to ProcessLoyaltyLocalMode. Because the state
        /// changes, a second display-text message does not queue the data again.
        /// </summary>
        private void ProcessDisplayText()
        {
            if (Worker.TransactionStates == TransactionStates.SHOW_LOYALTY_CARD_OFFLINE_CHECK)
            {
                LoyaltyRequestStatus loyaltyRequestStatus = Worker.GetSessionObject<LoyaltyRequestStatus>("LoyaltyStatus");
                QueueTransferCardData(loyaltyRequestStatus.BAN, "0000");
                Worker.SetSessionObject("LoyaltyStatus", null);
                Worker.TransactionStates = TransactionStates.CARD_PAYMENT_WITH_LOYALTY;
            }
        }

        /// <summary>
        /// Appends each printed line to the "PrintMessage" list, creating the list on first use.
        /// For example, lines A then B give [A, B], which a later local-mode handler sends as
        /// secProposedText A and proposedText B before clearing the list.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {
            IList<string> printData = Worker.GetSessionObject<IList<string>>("PrintMessage") ?? new List<string>();
            printData.Add(msg.Text);
            Worker.SetSessionObject("PrintMessage", printData);
        }

        /// <summary>
        /// Completes most steps: an earlier handler records a TransactionStates value, and this
        /// method performs the screen, print or navigation that value calls for. Both session
        /// objects are read up front. printObj matters only in the receipt states, and
        /// loyaltyCheckInfo only in SHOW_LOYALTY_CARD_MSG.
        /// </summary>
        private void ProcessTerminalReady()
        {
            PrintMsg printObj = Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");
            Models.PayAtTable.CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("LoyaltyCheck");
            if (Worker.TransactionStates == TransactionStates.ECR_RECEIPT || Worker.TransactionStates == TransactionStates.GET_ECR_RECEIPT || Worker.TransactionStates == TransactionStates.ECR_LOYALTY_RECEIPT)
            {
                // The pending receipt is sent once and then cleared, so a repeated TerminalReady
                // in the same state does not print it again.
                if (printObj != null)
                {
                    Worker.SendJson(printObj);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }

                // GET_ECR_RECEIPT, set after a partial payment, waits for one more TerminalReady
                // in GET_ECR_RECEIPT_TERMINAL_READY before navigating. ECR_LOYALTY_RECEIPT ends at
                // ECR_TERMINAL_READY. A plain ECR_RECEIPT after a full payment moves to the
                // loyalty prompt state when loyalty is on.
                if (Worker.TransactionStates == TransactionStates.GET_ECR_RECEIPT)
                {
                    Worker.TransactionStates = TransactionStates.GET_ECR_RECEIPT_TERMINAL_READY;
                }
                else if (Worker.TransactionStates == TransactionStates.ECR_LOYALTY_RECEIPT)
                {
                    Worker.TransactionStates = TransactionStates.ECR_TERMINAL_READY;
                }
                else
                {
                    if (IsLoyaltyEnabled)
                    {
                        Worker.PaymentSteps = PaymentSteps.FIRST_CARD_PAYMENT_WITH_LOYALTY;
                        Worker.TransactionStates = TransactionStates.SHOW_LOYALTY_CARD_MSG;
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.ECR_TERMINAL_READY;
                    }
                }
            }
            else if (Worker.TransactionStates == TransactionStates.SHOW_LOYALTY_CARD_MSG && loyaltyCheckInfo != null && loyaltyCheckInfo.loyaltyInfo != null)
            {
                // This branch needs loyaltyInfo on the check. ProcessJson(CardInfoMsg) attaches it
                // to the selected check after a successful ChangeAmount, and ProcessLocalMode
                // later stores that same check as "LoyaltyCheck".
                ProcessLoyaltyPayment(loyaltyCheckInfo);
            }
            else if (Worker.TransactionStates == TransactionStates.SHOW_CURRENCY_ERROR)
            {
                ShowInvalidCurrency();
                // After the currency error is shown, a flow in step SHOW_INSERT_NEW_CARD_AMOUNT
                // returns to SELECT_CHECK_READY, and any other step returns to
                // SHOW_LOYALTY_CARD_MSG. The connection-error and offline-response branches below
                // follow the same rule.
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.SHOW_INSERT_NEW_CARD_AMOUNT ? TransactionStates.SELECT_CHECK_READY : TransactionStates.SHOW_LOYALTY_CARD_MSG;
            }
            else if (Worker.TransactionStates == TransactionStates.SHOW_CONNECTION_ERROR)
            {
                ShowConnectionError();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.SHOW_INSERT_NEW_CARD_AMOUNT ? TransactionStates.SELECT_CHECK_READY : TransactionStates.SHOW_LOYALTY_CARD_MSG;
            }
            else
            {
                // Full payments and connection errors clear "SelectedCheck", so in the states
                // below a null check leads to the cashier menu or to finishing, and a non-null
                // check leads to the payment command.
                Models.PayAtTable.CheckInfo checkInfo = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("SelectedCheck");

                if (Worker.TransactionStates == TransactionStates.GET_ECR_RECEIPT_TERMINAL_READY)
                {
                    Worker.NavigateToCommand((checkInfo == null) ? "CashierMenu" : "Payment");
                    Worker.TransactionStates = TransactionStates.SELECT_CHECK_READY;
                }
                else if (Worker.TransactionStates == TransactionStates.SHOW_LOYALTY_CARD_OFFLINE_RESPONSE)
                {
                    // SHOW_LOYALTY_CARD_OFFLINE_RESPONSE is set when Pay is refused with any code
                    // other than "15", or when a loyalty payment leaves an amount due.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                    Worker.TransactionStates = (Worker.PaymentSteps == PaymentSteps.SHOW_INSERT_NEW_CARD_AMOUNT) ? TransactionStates.SELECT_CHECK_READY : TransactionStates.SHOW_LOYALTY_CARD_MSG;
                }

                else if (checkInfo == null || Worker.TransactionStates == TransactionStates.ECR_TERMINAL_READY)
                {
                    string selectedSalesPointCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
                    ScriptCommand cashierMenu = Worker.GetCommandConfig("CashierMenu");
                    // Finishes the admin session, rather than opening the cashier menu, only when
                    // three conditions hold: no check remains, the CashierMenu command has exactly
                    // one feature, and the stored check count is at most 2. The count is stored as
                    // text and is parsed only when the first two conditions hold. For example, one
                    // feature with "2" finishes, while "3" navigates to CashierMenu.
                    if (checkInfo == null && cashierMenu.Settings.Features.Count == 1 && Int32.Parse(selectedSalesPointCheckCount) <= 2)
                    {
                        // With remember-me login, the stored "AutoLogin" object is cleared before
                        // finishing.
                        if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject("AutoLogin", null);
                        }
                        Worker.AdminFinish();
                    }
                    else
                    {
                        Worker.NavigateToCommand((checkInfo == null) ? "CashierMenu" : "Payment");
                    }
                }
                else
                {
                    // With a check still selected and no matching state, only the already-paid
                    // status is shown, and TransactionStates is left as it is.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                }
            }
        }

        /// <summary>
        /// Turns the terminal's local-mode result for a normal card payment into a Pay call. It
        /// takes the collected print text, checks its preconditions, raises the check's sequence
        /// number, calls Pay and records the outcome for the next TerminalReady.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            // A Result of 1 returns before anything is read or cleared, so the collected print
            // text is kept for a later result.
            if (msg.Result == 1)
            {
                return;
            }

            IList<string> paymentMessages = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string secProposedText = null;
            string proposedText = null;
            // With one collected line, that line becomes proposedText. With two or more, the first
            // becomes secProposedText and the second proposedText, and any further lines are not
            // sent.
            if (paymentMessages != null && paymentMessages.Count > 0)
            {
                if (paymentMessages.Count == 1)
                {
                    proposedText = paymentMessages[0];
                }
                else
                {
                    secProposedText = paymentMessages[0];
                    proposedText = paymentMessages[1];
                }
            }
            // The list is cleared even when a check below returns early, so each result carries
            // only the lines printed since the previous result.
            Worker.SetSessionObject("PrintMessage", null);

            Models.PayAtTable.CheckInfo selectedCheck = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("SelectedCheck");
            Models.PayAtTable.CheckInfo lastTransInfo = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("LastTrasNxtInfo");
            if (selectedCheck == null) return;
            

            // A Result of 2 makes no Pay call. The check stays selected, and the paid and loyalty
            // markers are cleared.
            if (msg.Result == 2)
            {
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.SetSessionObject("SelectedCheck", selectedCheck);
                Worker.SetSessionObject("LoyaltyCheck", null);
                return;
            }

            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId)) return;
            string posId = Worker.SalesPoint.ToString();
            int amountPaid = Worker.GetSessionObject<int>("AmountPaid");
            // "AmountPaid" is stored by StartCardPayment. A stored 0 stops the method here, before
            // the sequence number is changed.
            if (amountPaid == 0) return;

            // Both branches increment SequnceNbr by one per Pay call whether or not the check
            // matches the last partly paid one; a refused call gives its number back below.
            if (lastTransInfo != null && lastTransInfo.Id != "0"  && (selectedCheck.Id == lastTransInfo.Id))
                selectedCheck.SequnceNbr = selectedCheck.SequnceNbr + 1;
            else
                selectedCheck.SequnceNbr = selectedCheck.SequnceNbr + 1;

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            // The amount is sent as decimal text, together with both print lines, the raw
            // LocalMode, the receipt number and the sequence number that was just increased.
            PaymentStatus paymentStatus = Worker.PosClient.Pay(cashierId, posId, Worker.TerminalId, Worker.CurrencyCode, selectedCheck.Id, Convert.ToString(amountPaid), proposedText, secProposedText, "01", "1", sessionId, msg,selectedCheck.ReceiptNo,selectedCheck.SequnceNbr);
            // The connection is checked before paymentStatus is used. If it is lost, the check is
            // dropped, and the connection error is shown on the next TerminalReady.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.SHOW_CONNECTION_ERROR;
                return;
            }
            if (paymentStatus.Success)
            {
                // Full payment: the check moves from "SelectedCheck" to both "LastCheckPaid" and
                // "LoyaltyCheck" and carries the LocalMode with it. "LastTrasNxtInfo" is cleared
                // because no partial payment is pending.
                if (paymentStatus.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    PrintMsg printObj = GetECRReceipt(selectedCheck, paymentStatus.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", printObj);
                    Worker.SetSessionObject("LoyaltyCheck", selectedCheck);
                    selectedCheck.LocalMode = msg;
                    Worker.SetSessionObject("LastCheckPaid", selectedCheck);
                    Worker.SetSessionObject("SelectedCheck", null);

                    // With no receipt, loyalty goes straight to its prompt state. With a receipt,
                    // ECR_RECEIPT makes TerminalReady print first and then choose the same way.
                    if (printObj == null)
                    {
                        if (IsLoyaltyEnabled)
                        {
                            Worker.PaymentSteps = PaymentSteps.FIRST_CARD_PAYMENT_WITH_LOYALTY;
                            Worker.TransactionStates = TransactionStates.SHOW_LOYALTY_CARD_MSG;
                        }
                        else
                        {
                            Worker.TransactionStates = TransactionStates.ECR_TERMINAL_READY;
                        }
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.ECR_RECEIPT;
                    }
                }
                else
                {
                    // Partial payment: the check stays selected and is remembered in
                    // "LastTrasNxtInfo", and its PaymentDue becomes the amount still due. For
                    // example, an AmountDue of 3000 gives "3000". The state then decides whether
                    // TerminalReady prints before navigating.
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    PrintMsg printObj = GetECRReceipt(selectedCheck, paymentStatus.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", printObj);
                    selectedCheck.PaymentDue = Convert.ToString(paymentStatus.AmountDue);
                    Worker.TransactionStates = printObj != null ? TransactionStates.GET_ECR_RECEIPT : TransactionStates.GET_ECR_RECEIPT_TERMINAL_READY;
                    // LockCheck is called with the updated check. If it fails, the error shown
                    // depends on whether the server connection dropped during the call.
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
                // In both refusal branches the sequence number is given back and the check is
                // remembered in "LastTrasNxtInfo". RespCode "15" also drops the selected check and
                // the receipt and shows the currency error. Any other code keeps the check
                // selected and leads to the offline response.
                if (paymentStatus.RespCode == "15")
                {
                    // The sequence number is set back by one, undoing the increment made before
                    // Pay, so a retry sends the same number.
                    selectedCheck.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.SHOW_CURRENCY_ERROR;
                }
                else
                {
                    selectedCheck.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                    Worker.SetSessionObject("LastCheckPaid", null);
                    Worker.TransactionStates = TransactionStates.SHOW_LOYALTY_CARD_OFFLINE_RESPONSE;
                }
            }
        }

        /// <summary>
        /// Asks the POS for the loyalty amount on the check and stores both the check and the
        /// status for ProcessDisplayText. It then starts the terminal's loyalty payment with that
        /// amount and sets SHOW_LOYALTY_CARD_OFFLINE_CHECK, so the next display-text message queues
        /// the card data. With no cashier it returns and changes nothing.
        /// </summary>
        private void ProcessLoyaltyPayment(Models.PayAtTable.CheckInfo loyaltyCheckInfo)
        {
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId)) return;

            string posId = Worker.SalesPoint.ToString();
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            LoyaltyRequestStatus loyaltyStatus = Worker.PosClient.LoyaltyRequest(cashierId, posId, Worker.TerminalId, loyaltyCheckInfo.Id, sessionId);
            Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
            Worker.SetSessionObject("LoyaltyStatus", loyaltyStatus);
            StartLoyaltyPayment(loyaltyStatus.LoyaltyAmount.ToString());
            Worker.TransactionStates = TransactionStates.SHOW_LOYALTY_CARD_OFFLINE_CHECK;
        }

        /// <summary>
        /// The loyalty counterpart of ProcessLocalMode. It sets CARD_PAYMENT_WITH_LOYALTY first,
        /// has no early return for Result 1, unlocks the check whenever a result does not lead to
        /// Pay, and sends "2" in place of "1".
        /// </summary>
        public override void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            Worker.TransactionStates = TransactionStates.CARD_PAYMENT_WITH_LOYALTY;
            IList<string> paymentMessages = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string secProposedText = null;
            string proposedText = null;
            if (paymentMessages != null && paymentMessages.Count > 0)
            {
                if (paymentMessages.Count == 1)
                {
                    proposedText = paymentMessages[0];
                }
                else
                {
                    secProposedText = paymentMessages[0];
                    proposedText = paymentMessages[1];
                }
            }
            Worker.SetSessionObject("PrintMessage", null);

            Models.PayAtTable.CheckInfo loyaltyCheckInfo = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("LoyaltyCheck");
            Models.PayAtTable.CheckInfo lastTransInfo = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("LastTrasNxtInfo");
            if (loyaltyCheckInfo == null) return;
            // A Result of 2 unlocks the check and puts it back as both the selected check and the
            // loyalty check, so payment can be retried.
            if (msg.Result == 2)
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                Worker.SetSessionObject("SelectedCheck", loyaltyCheckInfo);
                Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
                return;
            }

            // Only Results 0 and 3 continue. Any other result, including 1, unlocks the check and
            // clears "LastCheckPaid".
            if (msg.Result != 0 && msg.Result != 3)
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LastCheckPaid", null);
                return;
            }

            // A Result of 3 continues to Pay only when RejectionSource is "0". Otherwise the check
            // is unlocked and kept as the loyalty check.
            if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject("LoyaltyCheck", loyaltyCheckInfo);
                return;
            }


            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId)) return;
            string posId = Worker.SalesPoint.ToString();
            int amountPaid = Worker.GetSessionObject<int>("AmountPaid");
            if (amountPaid == 0) return;

            // Both branches add one to SequnceNbr for every loyalty Pay call regardless of the
            // last partly paid check; a refused call gives its number back below.
            if (lastTransInfo != null && lastTransInfo.Id != "0" && (loyaltyCheckInfo.Id == lastTransInfo.Id))
                loyaltyCheckInfo.SequnceNbr = loyaltyCheckInfo.SequnceNbr + 1;
            else
                loyaltyCheckInfo.SequnceNbr = loyaltyCheckInfo.SequnceNbr + 1;

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            PaymentStatus paymentStatus = Worker.PosClient.Pay(cashierId, posId, Worker.TerminalId, Worker.CurrencyCode, loyaltyCheckInfo.Id, Convert.ToString(amountPaid), proposedText, secProposedText, "01", "2", sessionId, msg,loyaltyCheckInfo.ReceiptNo,loyaltyCheckInfo.SequnceNbr);
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.SHOW_CONNECTION_ERROR;
                return;
            }
            if (paymentStatus.Success)
            {
                // Full payment: the loyalty check becomes "LastCheckPaid" and "LoyaltyCheck" is
                // cleared. ECR_LOYALTY_RECEIPT makes TerminalReady print, and then the state ends
                // at ECR_TERMINAL_READY.
                if (paymentStatus.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    PrintMsg printObj = GetECRReceipt(loyaltyCheckInfo, paymentStatus.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", printObj);
                    loyaltyCheckInfo.LocalMode = msg;
                    Worker.SetSessionObject("LastCheckPaid", loyaltyCheckInfo);
                    Worker.SetSessionObject("LoyaltyCheck", null);

                    Worker.TransactionStates = printObj != null ? TransactionStates.ECR_LOYALTY_RECEIPT : TransactionStates.ECR_TERMINAL_READY;
                }
                else
                {
                    // An amount still due leads only to the offline response. Session objects and
                    // the sequence number are left as they were after the increment.
                    Worker.TransactionStates = TransactionStates.SHOW_LOYALTY_CARD_OFFLINE_RESPONSE;
                }
            }
            else
            {
                if (paymentStatus.RespCode == "15")
                {
                    // Sets the sequence number back by one, reverting the increment made before
                    // this Pay call.
                    loyaltyCheckInfo.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", loyaltyCheckInfo);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.TransactionStates = TransactionStates.SHOW_CURRENCY_ERROR;
                }
                else
                {
                    loyaltyCheckInfo.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", loyaltyCheckInfo);
                    Worker.SetSessionObject("LastCheckPaid", null);
                    Worker.TransactionStates = TransactionStates.SHOW_LOYALTY_CARD_OFFLINE_RESPONSE;
                }
            }
        }

        #region "Pay at table message managment"
        /// <summary>
        /// Handles card info read during the loyalty step. It applies the card to the selected
        /// check by asking the POS for a new due amount, then prompts for how much to pay.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            Models.PayAtTable.CheckInfo loyaltyCheck = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("SelectedCheck");
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId)) return;
            string posId = Worker.SalesPoint.ToString();
            // A missing loyaltyinfo2, or a mid that is empty or only whitespace, unlocks the check
            // and returns to SELECT_CHECK_READY without calling the POS.
            if (msg.CI.loyaltyinfo2 == null || msg.CI.loyaltyinfo2.mid.Trim() == "")
            {
                Worker.TransactionStates = TransactionStates.SELECT_CHECK_READY;
                UnLockCheck(loyaltyCheck);
                return;
            }
            
            string sessionId = Worker.GetSessionObject<string>("SessionId");
            ChangeAmountResponse changeAmountResponse = Worker.PosClient.ChangeAmount(cashierId, posId, Worker.TerminalId, Worker.CurrencyCode, loyaltyCheck.Id, loyaltyCheck.PaymentDue, msg.CI, sessionId, loyaltyCheck.ReceiptNo);
            if (changeAmountResponse != null && changeAmountResponse.Success)
            {
                loyaltyCheck.PaymentDue = changeAmountResponse.NewAmount.ToString();
                // ProcessTerminalReady looks for this loyaltyInfo before it starts the loyalty
                // payment.
                loyaltyCheck.loyaltyInfo = new Models.PayAtTable.LoyatyCardData { cardInfo = msg.CI, ChangeAmountResponse = changeAmountResponse };
                Worker.SetSessionObject("SelectedCheck", loyaltyCheck);
                // This step makes later currency and connection errors return to
                // SELECT_CHECK_READY instead of to the loyalty prompt.
                Worker.PaymentSteps = PaymentSteps.SHOW_INSERT_NEW_CARD_AMOUNT;
                ShowEnterNewAmount();
                Worker.TransactionStates = TransactionStates.AMOUNT_PAID;
            }
            else
            {
                UnLockCheck(loyaltyCheck);
                Worker.NavigateToCommand((loyaltyCheck == null) ? "CashierMenu" : "Payment");
                // On failure the worker is switched to AtProcess, which overrides the
                // forced-offline state that Process set.
                Worker.State = TerminalState.AtProcess;
                Worker.TransactionStates = TransactionStates.SELECT_CHECK_READY;
            }
        }

        /// <summary>
        /// Handles the terminal's answers to amount prompts. Only the first result item is read.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            Models.PayAtTable.CheckInfo selectedCheck = Worker.GetSessionObject<Models.PayAtTable.CheckInfo>("SelectedCheck");
            if (msg.Da == null) return;
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ResultItem resultItem = msg.Da.T2Ra.Results.First();
                // For the amount prompt's Type and Action, a first result id in this fixed set
                // skips amount entry and navigates away at once.
                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    if (resultItem.Id == 67 || resultItem.Id == 69 || resultItem.Id == 70 || resultItem.Id == 71 || resultItem.Id == 74)
                    {
                        Worker.NavigateToCommand((selectedCheck == null) ? "CashierMenu" : "Payment");
                        return;
                    }
                }
                // In the first state, or after the invalid-amount message, this re-prompts and
                // arms AMOUNT_PAID so that the next answer is read as the amount.
                if (Worker.TransactionStates == TransactionStates.ASK_PAYMENT_AMOUNT || Worker.TransactionStates == TransactionStates.SELECT_CHECK_READY)
                {
                    ShowEnterNewAmount();
                    Worker.TransactionStates = TransactionStates.AMOUNT_PAID;
                }
                else if (Worker.TransactionStates == TransactionStates.AMOUNT_PAID)
                {
                    // The value must parse as an integer. A value of 0 or less, or no selected
                    // check, re-enters Process(null), which resumes according to PaymentSteps. For
                    // example, with PaymentDue "3000", the value "4000" shows invalid-amount,
                    // while "2000" starts a card payment for 2000.
                    int amount = Int32.Parse(resultItem.Value);
                    if (selectedCheck == null || amount <= 0)
                    {
                        Process(null);
                        return;
                    }
                    if (amount > Int32.Parse(selectedCheck.PaymentDue))
                    {
                        ShowInvalidAmountMsg();
                        Worker.TransactionStates = TransactionStates.ASK_PAYMENT_AMOUNT;
                        return;
                    }
                    StartCardPayment(resultItem.Value);
                }
            }
            else
            {
                // An answer with no results leaves the amount flow and navigates to the cashier
                // menu or the payment command.
                Worker.NavigateToCommand((selectedCheck == null) ? "CashierMenu" : "Payment");
            }
        }

        /// <summary>
        /// Stores the amount as an int under "AmountPaid" for the Pay call that follows the
        /// local-mode result, then sends the card payment request through the shared OnePayAtTable
        /// instance.
        /// </summary>
        private void StartCardPayment(string amount)
        {
            Worker.SetSessionObject("AmountPaid", Int32.Parse(amount));
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs { TerminalId = Worker.TerminalId, Object = Common.Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId, amount, "64") });
        }

        private void ShowEnterNewAmount()
        {
            // ASK_PAYMENT_AMOUNT is set before the prompt is sent. Callers that want the reply
            // read as an amount overwrite it with AMOUNT_PAID right afterwards.
            Worker.TransactionStates = TransactionStates.ASK_PAYMENT_AMOUNT;
            DeviceAttribute msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new dynamic[]
                        {
                            new Query
                            {
                                // Type 998 and Action 3 are the values
                                // ProcessJson(DeviceAttribute) checks for. The exponent and
                                // currency mode are read from the settings on every call.
                                Id = (int)QueryCommands.AMOUNT,
                                Exp = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyExponent"),
                                Currmode = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyMode"),
                                Mode = 1,
                                Target = 1,
                                Max = 8,
                                Min = 1
                            },
                        }
                    }
                }
            };

            Worker.SendJson(msg);
        }

        /// <summary>
        /// Returns null when no cashier is stored. Callers treat null as no receipt, which skips
        /// the printing state.
        /// </summary>
        private PrintMsg GetECRReceipt(Models.PayAtTable.CheckInfo check, string printData)
        {
            string cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId)) return null;
            string posId = Worker.SalesPoint.ToString();

            return Worker.PosClient.GetECRReceipt(cashierId, posId, Worker.TerminalId, check.Id, printData);
        }

        /// <summary>
        /// Uses the same Type and Action as the amount prompt. Its caller then sets
        /// ASK_PAYMENT_AMOUNT, so the terminal's reply brings back the amount prompt.
        /// </summary>
        private void ShowInvalidAmountMsg()
        {
            DeviceAttribute msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new dynamic[]
                        {
                            new Query
                            {
                                Id = (int)StatusMessagesId.INVALID_AMOUNT_ENTERED_TRY_AGAIN,
                                Mode = 5,
                                Target = 1,
                                Max = 8,
                                Min = 1,
                                Time = 30
                            },
                        }
                    }
                }
            };
            Worker.SendJson(msg);
        }

        /// <summary>
        /// Builds an option-list prompt from the given title and options. It uses Type 999 and
        /// Action 998, which ProcessJson(DeviceAttribute) does not test for.
        /// </summary>
        private void ShowNewAmount(string title, string[] options)
        {
            DeviceAttribute msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 999,
                    Action = 998,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new dynamic[]
                        {
                            new Query
                            {
                                Id = 1,
                                Time = 0,
                                Numbering = 1,
                                Mode = 6,
                                Target = 1,
                                Title = title,
                                Options = options
                            },
                        }
                    }
                }
            };
            Worker.SendJson(msg);
        }
        #endregion
    }
}
