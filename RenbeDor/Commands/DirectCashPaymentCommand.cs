/*
 * Runs a payment flow as a state machine driven by Worker.PaymentSteps and
 * Worker.TransactionStates: each call does one step and sets the state that the next message, or a
 * null re-entry, then acts on. A null message drives the flow from session state alone, while
 * JsonReceived, PrintReq, LocalMode, TerminalReady and EndToEnd messages each go to their own
 * handler. Session objects keyed by Constants carry data between steps: selected check, loyalty
 * check, last refused transaction, collected print lines and pending receipt. A cash Pay on the
 * selected check comes first; when loyalty is enabled, a loyalty request, a card capture through
 * local mode and a second Pay on the loyalty check follow.
 */
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Holds no fields of its own, so every step reads and writes its state on Worker and in the
    /// worker's session objects.
    /// </summary>
    class DirectCashPaymentCommand : BaseCommand
    {
        public DirectCashPaymentCommand(string name, string step, ITerminalWorker worker, Script script) : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// Entry point for every step. The terminal state is reset to Continue on each call, so an
        /// Error set by a failed ChangeAmount lasts only until the next message. ProcessJson calls
        /// this with null to run the state checks again after it changes the state.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            Worker.State = TerminalState.Continue;
            // Logs the message type and the three state values before any branch changes them; the
            // null-conditional operators keep the log call working when message is null.
            Worker.LogCommandActivity("DirectCashPaymentCommand", nameof(Process), message?.Type.ToString() ?? "", ", State--" + Worker.State.ToString() + ", PaymentSteps--" + Worker.PaymentSteps.ToString() + ", TransactionState--" + Worker.TransactionStates.ToString() + ", Message--" + message?.ToString());

            if (message == null)
            {
                // Read once here; the loyalty branch below replaces it with the check stored under
                // LoyaltyCheck.
                var checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);

                // POS Payment Flow
                // Step 2. No check balance due (PaymentSteps is 0)
                // Start CardRead Service
                if (Worker.PaymentSteps == PaymentSteps.NoCheckBalanceDue && Worker.TransactionStates == TransactionStates.Init)
                {
                    // With no balance due the flow asks for a card first, and DetectCard makes the
                    // next JsonReceived be read as card info.
                    GetCardInfo();
                    Worker.TransactionStates = TransactionStates.DetectCard;
                }
                // Step4. Enter Tip  (PaymentSteps is 1)
                // Send Start Cash Payment
                else if (Worker.PaymentSteps == PaymentSteps.CheckBalanceDue && (Worker.TransactionStates == TransactionStates.Init || Worker.TransactionStates == TransactionStates.StartCashPayment))
                {
                    // Default is cash payment
                    Worker.TransactionStates = TransactionStates.StartCashPayment;
                    // Always true right after the assignment above, so the cash payment path runs
                    // from both Init and StartCashPayment.
                    if (Worker.TransactionStates == TransactionStates.StartCashPayment)
                    {
                        // int.Parse throws if PaymentDue is null or not an integer. With no check
                        // or nothing due, it leaves as an incorrect amount does.
                        if (checkInfo == null || int.Parse(checkInfo.PaymentDue) <= 0)
                        {
                            // A missing check goes back to the cashier menu, while a check whose
                            // PaymentDue is "0" or negative goes back to the Payment screen.
                            Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                            return;
                        }

                        // PaymentDue is passed as text and becomes the amount of the cash Pay.
                        StartCashPayment(checkInfo.PaymentDue);
                    }
                }
                else if (Worker.TransactionStates == TransactionStates.LoyaltyPayment)
                {
                    // The loyalty step works on the check that StartCashPayment moves to
                    // LoyaltyCheck after a full payment, not on the selected check.
                    checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.LoyaltyCheck);
                    ProcessLoyaltyPayment(checkInfo);
                }
            }
            else
            {
                // Message types not listed here are ignored.
                switch (message.Type)
                {
                    case MessageType.JsonReceived:
                        {
                            // POS Payment Flow
                            // Step 1.  No check balance due (PaymentSteps is 0)
                            // Start Card Read
                            if (Worker.PaymentSteps == PaymentSteps.NoCheckBalanceDue && Worker.TransactionStates == TransactionStates.Init)
                            {
                                // Same card-read start as the null path, for a JSON message that
                                // arrives while the flow is still in Init.
                                GetCardInfo();
                                Worker.TransactionStates = TransactionStates.DetectCard;
                            }
                            // Step3. Tap Card Response
                            else if (Worker.TransactionStates == TransactionStates.DetectCard)
                            {
                                // In DetectCard the payload is read as card info, whose CI block
                                // is what ChangeAmount receives.
                                var cardInfoMsg = Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                                ProcessJson(cardInfoMsg);
                            }
                            // Step5. Insert Card
                            // Step6. Remove Card else wait
                            else
                            {
                                // In any other state the payload is read as a device attribute
                                // message, such as an insert or remove event or a callback result.
                                var proquesMsg = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                                ProcessJson(proquesMsg);
                            }
                            break;
                        }
                    case MessageType.PrintReq:
                            // Lines are only collected here; ProcessLoyaltyLocalMode later takes
                            // the first two as the print lines of the loyalty Pay.
                            ProcessPrintText(message.Dfs13PrintText);
                        break;
                    case MessageType.LocalMode:
                        // Step9. Detect Local Watch and Present Card
                        if (Worker.PaymentSteps == PaymentSteps.Loyalty && Worker.TransactionStates == TransactionStates.LoyaltyCapture)
                        {
                            // Only while waiting for the loyalty card does local mode go to the
                            // loyalty handler, which sends the loyalty Pay; in every other state
                            // the base handler takes it.
                            ProcessLoyaltyLocalMode(message.Dfs13LocalMode);
                        }
                        else
                        {
                            ProcessLocalMode(message.Dfs13LocalMode);
                        }
                        break;
                    case MessageType.TerminalReady:
                        //Step11. ECR Receipt Printed
                        //Step12. Loyalty Enabled
                        //Step13 Done Payment
                        ProcessTerminalReady();
                        break;
                    case MessageType.EndToEnd:
                        //Step7. Capture payment
                        ProcessDisplayText();
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on EndToEnd and acts only in PaymentCapturing, which ProcessLoyaltyPayment sets. It
        /// passes the BAN from the stored loyalty request status to QueueTransferCardData, then
        /// clears the status and moves to LoyaltyCapture so the next local mode message reaches
        /// ProcessLoyaltyLocalMode.
        /// </summary>
        private void ProcessDisplayText()
        {
            if (Worker.TransactionStates == TransactionStates.PaymentCapturing)
            {
                LoyaltyRequestStatus loyaltyRequestStatus = Worker.GetSessionObject<LoyaltyRequestStatus>(Constants.LoyaltyStatus);
                QueueTransferCardData(loyaltyRequestStatus.BAN, "0000");
                // The state change below keeps a second EndToEnd from reaching this branch, where
                // the cleared status would be read as null.
                Worker.SetSessionObject(Constants.LoyaltyStatus, null);
                Worker.TransactionStates = TransactionStates.LoyaltyCapture;
            }
        }

        /// <summary>
        /// Appends each printed line to the session list and creates the list on first use;
        /// ProcessLoyaltyLocalMode reads the list and then clears it.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {
            IList<string> printText = Worker.GetSessionObject<IList<string>>(Constants.PrintMessage) ?? new List<string>();
            printText.Add(msg.Text);
            Worker.SetSessionObject(Constants.PrintMessage, printText);
        }

        /// <summary>
        /// Runs on TerminalReady, and is called directly from StartCashPayment when no receipt was
        /// sent. It moves the flow on according to the state: it sends a pending receipt, starts
        /// the loyalty payment, shows an error and retries, or leaves for the cashier menu, the
        /// Payment screen or AdminFinish once the check is done.
        /// </summary>
        private void ProcessTerminalReady()
        {
            var receiptPrintMsg = Worker.GetSessionObject<PrintMsg>(Constants.SelectedCheckPrintData);
            var loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>(Constants.LoyaltyCheck);

            // In the three receipt states a stored receipt is sent once and then cleared, so a
            // later TerminalReady does not print it again.
            if (Worker.TransactionStates == TransactionStates.ReadyToPrintReceipt || Worker.TransactionStates == TransactionStates.PrintingReceipt
                || Worker.TransactionStates == TransactionStates.ECRReceipt)
            {
                if (receiptPrintMsg != null)
                {
                    Worker.SendJson(receiptPrintMsg);
                    Worker.SetSessionObject(Constants.SelectedCheckPrintData, null);
                }

                // PrintingReceipt becomes PrintingReceiptCompleted; ECRReceipt, which the loyalty
                // Pay sets after a full payment, becomes ECRReceiptPrinted, and the next
                // TerminalReady then leaves the flow.
                if (Worker.TransactionStates == TransactionStates.PrintingReceipt)
                {
                    Worker.TransactionStates = TransactionStates.PrintingReceiptCompleted;
                }
                else if (Worker.TransactionStates == TransactionStates.ECRReceipt)
                {
                    Worker.TransactionStates = TransactionStates.ECRReceiptPrinted;
                }
                else
                {
                    // From ReadyToPrintReceipt the flow moves to the loyalty step when loyalty is
                    // enabled, so the next TerminalReady calls ProcessLoyaltyPayment; otherwise it
                    // goes straight to ECRReceiptPrinted.
                    if (IsLoyaltyEnabled)
                    {
                        Worker.PaymentSteps = PaymentSteps.Loyalty;
                        Worker.TransactionStates = TransactionStates.LoyaltyPayment;
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.ECRReceiptPrinted;
                    }
                }

            }
            else if (Worker.TransactionStates == TransactionStates.LoyaltyPayment && loyaltyCheckInfo != null && loyaltyCheckInfo.loyaltyInfo != null)
            {
                // Needs both the loyalty check and its loyaltyInfo, which ProcessJson(CardInfoMsg)
                // sets after a successful ChangeAmount; without them LoyaltyPayment falls through
                // to the last branch.
                ProcessLoyaltyPayment(loyaltyCheckInfo);
            }
            else if (Worker.TransactionStates == TransactionStates.InvalidCurrency)
            {
                ShowInvalidCurrency();
                // After the error is shown the flow retries: it goes back to Init while the check
                // still has a balance due, and otherwise back to LoyaltyPayment. Timeout and
                // PopMessageNoPrint below follow the same rule.
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CheckBalanceDue ? TransactionStates.Init : TransactionStates.LoyaltyPayment;
            }
            else if (Worker.TransactionStates == TransactionStates.Timeout)
            {
                ShowConnectionError();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CheckBalanceDue ? TransactionStates.Init : TransactionStates.LoyaltyPayment;
            }
            else
            {
                var checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
                // PopMessageNoPrint is set after a Pay that left an amount due, and after a
                // refused loyalty Pay.
                if (Worker.TransactionStates == TransactionStates.PopMessageNoPrint)
                {
                    ShowPaymentStatus((int)Common.Enum.StatusMessagesId.BILL_ALREADY_PAYED);
                    Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.CheckBalanceDue ? TransactionStates.Init : TransactionStates.LoyaltyPayment;
                }
                else if (checkInfo == null || Worker.TransactionStates == TransactionStates.ECRReceiptPrinted)
                {
                    // The check count is stored as a string. It is parsed only when there is no
                    // selected check and the cashier menu has exactly one feature, because &&
                    // stops at the first false test.
                    var mealAttributes = Worker.GetSessionObject<string>(Constants.SelectedSalesPointCheckCount);
                    var cashierMenu = Worker.GetCommandConfig("CashierMenu");

                    // SEND COMMAND TO RETURN TO CASHIER MENU
                    // OR RETURN TO INITIAL TIPLINK SCREEN
                    if (checkInfo == null && cashierMenu.Settings.Features.Count == 1 && int.Parse(mealAttributes) <= 2) // has only payment (ADMIN - ALL CHECKS) in mealattributes
                    {
                        // AdminFinish is reached only with no selected check, one cashier menu
                        // feature and a count of 2 or less, for example count "2"; with
                        // remember-me auto-login the stored auto-login object is cleared first.
                        if (Worker.AutoLogin == Common.Enum.AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject(Constants.AutoLogin, null);
                        }
                        Worker.AdminFinish();
                    }
                    else
                    {
                        // Otherwise a missing check returns to the cashier menu and a remaining
                        // selected check to the Payment screen.
                        Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                    }
                }
                else
                {
                    // Any other state that still has a selected check shows the status message and
                    // leaves the state as it is.
                    ShowPaymentStatus((int)Common.Enum.StatusMessagesId.BILL_ALREADY_PAYED);
                }
            }
        }

        /// <summary>
        /// Handles the card info reply in DetectCard. It sends the card's loyalty data with the
        /// check to ChangeAmount, stores the new amount due and the loyalty data on the check, and
        /// starts the cash payment for that amount. With no cashier id stored it returns and leaves
        /// the state as it is.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            // Step 3. Tap/Insert Card

            var checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var posNumber = Worker.SalesPoint.ToString();

            // With no loyaltyinfo2 or a blank mid, the flow resets to Init and unlocks the check
            // without calling ChangeAmount.
            if (msg.CI.loyaltyinfo2 == null || string.IsNullOrEmpty(msg.CI.loyaltyinfo2.mid.Trim()))
            {
                Worker.TransactionStates = TransactionStates.Init;
                checkInfo.isLoyaltyCardRead = false;
                UnLockCheck(checkInfo);
                return;
            }

            var sessionId = Worker.GetSessionObject<string>(Constants.SessionId);
            // The current amount due is sent as text, along with the full card info, the check id
            // and the receipt number.
            var response = Worker.PosClient.ChangeAmount(cashierId, posNumber, Worker.TerminalId, Worker.CurrencyCode, checkInfo.Id, Convert.ToString(checkInfo.PaymentDue), msg.CI, sessionId, checkInfo.ReceiptNo);

            if (response != null && response.Success)
            {
                // The returned amount replaces PaymentDue; for example 1000 becomes 800 if
                // NewAmount is 800. The card data and the response stay on the check for the
                // loyalty step.
                checkInfo.PaymentDue = response.NewAmount.ToString();
                checkInfo.loyaltyInfo = new LoyatyCardData { cardInfo = msg.CI, ChangeAmountResponse = response };

                // The check is saved and the state set to StartCashPayment before paying, so if
                // nothing is left due, the re-entry through Process(null) takes the cash branch
                // and navigates away instead of paying.
                Worker.SetSessionObject(Constants.SelectedCheck, checkInfo);
                Worker.PaymentSteps = PaymentSteps.CheckBalanceDue;
                Worker.TransactionStates = TransactionStates.StartCashPayment;

                var dueAmount = int.Parse(checkInfo.PaymentDue);
                if (dueAmount <= 0 || dueAmount > int.Parse(checkInfo.PaymentDue))
                {
                    Process(null);
                    return;
                }
                StartCashPayment(dueAmount.ToString());
            }
            else
            {
                // A missing or failed response unlocks the check, leaves for the Payment screen,
                // marks the terminal as Error and resets the flow to Init.
                UnLockCheck(checkInfo);
                Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                Worker.State = TerminalState.Error;
                Worker.TransactionStates = TransactionStates.Init;
            }
        }

        /// <summary>
        /// Handles device attribute messages in every state except DetectCard. A message without Da
        /// is ignored, and a message with no results leaves for the previous screen. A listed
        /// insert, remove or display event also leaves; any other message continues the cash or
        /// loyalty payment that the current state calls for.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            // No check balance due. No Start Tap/Insert Card (PaymentSteps 1 or TransactionState 3)
            // Step 3. Mark check as paid

            var checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            var lastCheckInfo = Worker.GetSessionObject<CheckInfo>(Constants.LastTrasNxtInfo);
            if (msg.Da == null)
            {
                return;
            }
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                // Only the first result is looked at; later results are ignored.
                var result = msg.Da.T2Ra.Results.First();
                // if Type == 998 and Action == 3 means exception events such as Insert/Remove, message only
                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {

                    // if its remove event, or finished display, do not do anything
                    // hide remove card message
                    if (result.Id == 67 ||
                        result.Id == 69 ||
                        result.Id == 70 ||
                        result.Id == 71 || result.Id == 74)
                    {
                        // remove card
                        Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
                        return;
                    }
                }

                // Step 5: If callback OK, then start cash payment
                if (Worker.PaymentSteps == PaymentSteps.CheckBalanceDue && (Worker.TransactionStates == TransactionStates.Init || Worker.TransactionStates == TransactionStates.StartCashPayment))
                {
                    // With no check or nothing due, this re-enters Process(null), whose cash
                    // branch then navigates away.
                    if (checkInfo == null || int.Parse(checkInfo.PaymentDue) <= 0)
                    {
                        Process(null);
                        return;
                    }

                    StartCashPayment(checkInfo.PaymentDue);
                }
                else if (Worker.PaymentSteps == PaymentSteps.Loyalty && Worker.TransactionStates == TransactionStates.LoyaltyPayment)
                {
                    // In the loyalty step the loyalty check takes the place of the selected check.
                    checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.LoyaltyCheck);
                    ProcessLoyaltyPayment(checkInfo);
                }
            }
            else
            {
                // A device message without results leaves for the cashier menu or the Payment
                // screen.
                Worker.NavigateToCommand(checkInfo == null ? "CashierMenu" : "Payment");
            }
        }

        /// <summary>
        /// Handles the local mode reply for the loyalty card. It collects the printed lines, checks
        /// the result code, sends a Pay for the stored AmountPaid against the loyalty check, and
        /// sets the next state from the outcome. Only result 0, or result 3 with RejectionSource
        /// "0", gets as far as the Pay call.
        /// </summary>
        public override void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            // Step10. Handle Loyalty Response (2), Print receipt (0), Receigpt Printed (3
            Worker.TransactionStates = TransactionStates.LoyaltyCapture;
            var printText = Worker.GetSessionObject<IList<string>>(Constants.PrintMessage);
            string printLine0 = null, printLine1 = null;
            if (printText != null && printText.Count > 0)
            {
                // One collected line goes to printLine1 and leaves printLine0 null; with two or
                // more lines the first two are used in order and the rest are dropped.
                if (printText.Count == 1)
                {
                    printLine1 = printText[0];
                }
                else
                {
                    printLine0 = printText[0];
                    printLine1 = printText[1];
                }
            }
            // The list is cleared before any early return, so the lines from this attempt do not
            // carry over to the next attempt.
            Worker.SetSessionObject(Constants.PrintMessage, null);

            var loyaltyCheckInfo = Worker.GetSessionObject<CheckInfo>(Constants.LoyaltyCheck);
            // LastTrasNxtInfo holds the check from a refused Pay; its id is compared with the
            // loyalty check's id further down.
            var lastIdCheckInfo = Worker.GetSessionObject<CheckInfo>(Constants.LastTrasNxtInfo);
            if (loyaltyCheckInfo == null)
            {
                return;
            }

            // Z22 CL 3 If the processing has been canceled on the Pinpad the POS is informed that the transaction has been canceled.
            // The POS still has to display the current payment status. Post a Pay message to get the actual status.
            if (msg.Result == 2)
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject(Constants.LastCheckPaid, null);
                Worker.SetSessionObject(Constants.SelectedCheck, loyaltyCheckInfo);
                Worker.SetSessionObject(Constants.LoyaltyCheck, loyaltyCheckInfo);
                Worker.TransactionStates = TransactionStates.LoyaltyPayment;
                return;
            }
            // Z17 The PP then verifies if the token/two number sets are ok. The result will be transmitted with DevLM.rsp.
            // If the check is ok the result field will be set to ‘ok’ (0) with reason code ‘0’.
            // If the check fails the result field will be set to ‘notok’ (1) with reason code ‘0’.
            // If the result field is set to ‘notok’ with a non-zero reason code, the card read attempt should be ignored,
            // and the POS will return to the Tip & Pay operation. No Pay.req message shall be sent.
            // During test 17C waiting and reading card, terminalBusy comes as LocalMode.Result = 0. RejectionSource No value or empty string
            // So specify result = 3 && rejection is not 0, to allow tapping card on Proques when terminal is busy
            else if (msg.Result != 0 && msg.Result != 3)
            {
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject(Constants.LastCheckPaid, null);
                Worker.TransactionStates = TransactionStates.LoyaltyPayment;
                return;
            }
            else if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                // Result 3 with a rejection source other than "0" unlocks the check and saves it
                // again, but does not clear LastCheckPaid.
                UnLockCheck(loyaltyCheckInfo);
                Worker.SetSessionObject(Constants.LoyaltyCheck, loyaltyCheckInfo);
                Worker.TransactionStates = TransactionStates.LoyaltyPayment;
                return;
            }

            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var posNumber = Worker.SalesPoint.ToString();
            // A zero amount paid ends the handler without a Pay and leaves the state at
            // LoyaltyCapture.
            var amountPaid = Worker.GetSessionObject<int>(Constants.AmountPaid);
            if (amountPaid == 0)
            {
                return;
            }

            // Both branches increment, so the sequence number goes up by one for each Pay attempt;
            // a refused attempt gives it back below.
            if (lastIdCheckInfo != null && lastIdCheckInfo.Id != "0" && loyaltyCheckInfo.Id == lastIdCheckInfo.Id)
            {
                loyaltyCheckInfo.SequnceNbr++;
            }
            else
            {
                loyaltyCheckInfo.SequnceNbr++;
            }
            var sessionId = Worker.GetSessionObject<string>(Constants.SessionId);
            // The loyalty Pay passes the two print lines with the second line first, the local
            // mode message itself and the incremented sequence number; its fixed arguments "01"
            // and "2" differ from the cash Pay's "01" and "1".
            var payResult = Worker.PosClient.Pay(cashierId, posNumber, Worker.TerminalId, Worker.CurrencyCode, loyaltyCheckInfo.Id, Convert.ToString(amountPaid), printLine1, printLine0, "01", "2", sessionId, msg, loyaltyCheckInfo.ReceiptNo, loyaltyCheckInfo.SequnceNbr);

            // The connection is checked before payResult is used. A lost connection drops the
            // selected check and sets Timeout, which the next TerminalReady shows before the flow
            // retries.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject(Constants.SelectedCheck, null);
                Worker.TransactionStates = TransactionStates.Timeout;
                return;
            }

            if (payResult.Success)
            {
                // A full payment clears LastTrasNxtInfo, fetches the receipt to send later, stores
                // the check with its local mode as last paid and drops the loyalty check.
                // ECRReceipt lets the next TerminalReady send the receipt; without a receipt the
                // state goes straight to ECRReceiptPrinted.
                if (payResult.AmountDue == 0)
                {
                    Worker.SetSessionObject(Constants.LastTrasNxtInfo, null);
                    var receiptPrintMsg = GetECRReceipt(loyaltyCheckInfo, payResult.PrintData);
                    Worker.SetSessionObject(Constants.SelectedCheckPrintData, receiptPrintMsg);
                    loyaltyCheckInfo.LocalMode = msg;
                    Worker.SetSessionObject(Constants.LastCheckPaid, loyaltyCheckInfo);
                    Worker.SetSessionObject(Constants.LoyaltyCheck, null);
                    Worker.TransactionStates = receiptPrintMsg != null ? TransactionStates.ECRReceipt : TransactionStates.ECRReceiptPrinted;
                }
                else
                {
                    // A partial payment is reported as a status message on the next TerminalReady.
                    Worker.TransactionStates = TransactionStates.PopMessageNoPrint;
                }
            }
            else
            {
                // RespCode "15" also drops the selected check and the stored print data; in both
                // failure cases the state ends at PopMessageNoPrint.
                if (payResult.RespCode == "15")
                {
                    // On failure the sequence number is set back by one, so the next attempt
                    // reuses the number just sent (for example 5 goes back to 4, then 5 again).
                    loyaltyCheckInfo.SequnceNbr--;
                    // The refused check is kept as LastTrasNxtInfo, so the next attempt finds a
                    // matching id.
                    Worker.SetSessionObject(Constants.LastTrasNxtInfo, loyaltyCheckInfo);
                    Worker.SetSessionObject(Constants.SelectedCheckPrintData, null);
                    Worker.SetSessionObject(Constants.SelectedCheck, null);
                    Worker.TransactionStates = TransactionStates.InvalidCurrency;
                    // Possible Infinite back and forth, from TerminalBusy to CheckRead
                    Worker.TransactionStates = TransactionStates.PopMessageNoPrint;
                }
                else
                {
                    loyaltyCheckInfo.SequnceNbr--;
                    Worker.SetSessionObject(Constants.LastTrasNxtInfo, loyaltyCheckInfo);
                    Worker.SetSessionObject(Constants.LastCheckPaid, null);
                    Worker.TransactionStates = TransactionStates.PopMessageNoPrint;
                }
            }
        }
        /// <summary>
        /// Sends a loyalty request for the given check, stores the check and the returned status,
        /// and starts the loyalty payment for the returned LoyaltyAmount. PaymentCapturing then
        /// makes the next EndToEnd run ProcessDisplayText. With no cashier id stored it returns and
        /// leaves the state as it is.
        /// </summary>
        private void ProcessLoyaltyPayment(CheckInfo loyaltyCheckInfo)
        {
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var posNumber = Worker.SalesPoint.ToString();
            var sessionId = Worker.GetSessionObject<string>(Constants.SessionId);
            var result = Worker.PosClient.LoyaltyRequest(cashierId, posNumber, Worker.TerminalId, loyaltyCheckInfo.Id, sessionId);

            // The status saved here is where ProcessDisplayText gets the card number.
            Worker.SetSessionObject(Constants.LoyaltyCheck, loyaltyCheckInfo);
            Worker.SetSessionObject(Constants.LoyaltyStatus, result);
            StartLoyaltyPayment(result.LoyaltyAmount.ToString());
            Worker.TransactionStates = TransactionStates.PaymentCapturing;
        }

        /// <summary>
        /// Sends the cash Pay for the selected check with the given amount text and acts on the
        /// result. A full payment sends the receipt and moves on to loyalty or the finished state,
        /// a partial payment shows a status, and a failure resets to Init. With no selected check
        /// or cashier id it returns and leaves the state as it is.
        /// </summary>
        private void StartCashPayment(string amount)
        {
            var checkInfo = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            var lastCheckInfo = Worker.GetSessionObject<CheckInfo>(Constants.LastTrasNxtInfo);
            if (checkInfo == null)
            {
                return;
            }
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }
            var posNumber = Worker.SalesPoint.ToString();

            if (lastCheckInfo != null && lastCheckInfo.Id != "0" && checkInfo.Id == lastCheckInfo.Id)
            {
                checkInfo.SequnceNbr++;
            }
            else
            {
                checkInfo.SequnceNbr++;
            }

            var sessionId = Worker.GetSessionObject<string>(Constants.SessionId);
            // The cash Pay uses a different Pay overload from the loyalty Pay: empty print lines,
            // null where the loyalty Pay passes its local mode message, and its own fixed values.
            var payResult = Worker.PosClient.Pay(cashierId, posNumber, Worker.TerminalId, Worker.CurrencyCode, checkInfo.Id, amount, string.Empty, string.Empty, "01", "1", null, sessionId, "05", checkInfo.ReceiptNo, checkInfo.SequnceNbr);

            // As in the loyalty Pay, the connection is checked first; here the error is shown at
            // once and the flow goes back to Init.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject(Constants.SelectedCheck, null);
                ShowConnectionError();
                Worker.TransactionStates = TransactionStates.Init;
                return;
            }

            if (payResult.Success)
            {
                if (payResult.AmountDue == 0)
                {
                    Worker.SetSessionObject(Constants.LastTrasNxtInfo, null);
                    // Here the receipt is sent at once, while the loyalty path stores it and waits
                    // for TerminalReady.
                    var printMsg = GetECRReceipt(checkInfo, payResult.PrintData);
                    if (printMsg != null)
                    {
                        Worker.SendJson(printMsg);
                    }
                    Worker.SetSessionObject(Constants.SelectedCheck, null);
                    // The paid check moves from SelectedCheck to LoyaltyCheck, where the loyalty
                    // step and ProcessTerminalReady look for it.
                    Worker.SetSessionObject(Constants.LoyaltyCheck, checkInfo);
                    if (IsLoyaltyEnabled)
                    {
                        Worker.PaymentSteps = PaymentSteps.Loyalty;
                        Worker.TransactionStates = TransactionStates.LoyaltyPayment;
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.ECRReceiptPrinted;
                    }

                    // Without a receipt, ProcessTerminalReady runs here at once. With loyalty it
                    // calls ProcessLoyaltyPayment if the check has loyaltyInfo; otherwise it
                    // navigates away, because SelectedCheck is now null.
                    if (printMsg == null)
                    {
                        ProcessTerminalReady();
                    }
                }
                else
                {
                    // An amount still due sets PopMessageNoPrint and shows the status right away.
                    Worker.TransactionStates = TransactionStates.PopMessageNoPrint;
                    ShowPaymentStatus((int)Common.Enum.StatusMessagesId.BILL_ALREADY_PAYED);
                }
            }
            else
            {
                if (payResult.RespCode == "15")
                {
                    // RespCode "15" clears the last transaction info, the print data and the
                    // selected check, resets to Init and shows the invalid currency message. Other
                    // failures keep the check selected and store it as LastTrasNxtInfo.
                    Worker.SetSessionObject(Constants.LastTrasNxtInfo, null);
                    Worker.SetSessionObject(Constants.SelectedCheckPrintData, null);
                    Worker.SetSessionObject(Constants.SelectedCheck, null);
                    Worker.TransactionStates = TransactionStates.Init;
                    ShowInvalidCurrency();
                }
                else
                {
                    // Sets SequnceNbr back by one so a retry sends the same sequence number again.
                    checkInfo.SequnceNbr--;
                    Worker.SetSessionObject(Constants.LastTrasNxtInfo, checkInfo);
                    Worker.SetSessionObject(Constants.SelectedCheckPrintData, null);
                    Worker.TransactionStates = TransactionStates.Init;
                    ShowPaymentStatus((int)Common.Enum.StatusMessagesId.BILL_ALREADY_PAYED);
                }
            }
        }

        /// <summary>
        /// Gets the receipt print message for a paid check from the POS client. It returns null
        /// when no cashier id is stored, and both callers then go on as if there were no receipt.
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check, string printData)
        {
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return null;
            }
            var posNumber = Worker.SalesPoint.ToString();
            return Worker.PosClient.GetECRReceipt(cashierId, posNumber, Worker.TerminalId, check.Id, printData);
        }
    }
}
