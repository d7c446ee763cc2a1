/*
 * Runs a card charge for the amount due on the session's selected check and reports it to the POS
 * server. Process(null) starts the charge through ProcessReversal and StartCardPayment, which
 * stores AmountPaid and sets the transaction to PENDING. Receipt text lines from the terminal
 * collect in the "PrintMessage" session list. A LocalMode result sends the payment to
 * PosClient.Pay and sets TransactionStates from the outcome. The next TerminalReady acts on that
 * state by printing, moving to another command or finishing. Data moves between calls only through
 * worker session objects and the worker's TransactionStates and PaymentSteps, so the terminal
 * messages must arrive in this order.
 */
using System;
using System.Collections.Generic;

using RenbeDor.Common;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using RenbeDor.Interfaces;
using System.Linq;
using RenbeDor.Common.Enum;


namespace RenbeDor.Commands
{
    /// <summary>
    /// This command reverses a payment by charging the due amount of the selected check on the card terminal
    /// </summary>
    class ReversalPaymentCommand : BaseCommand
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public ReversalPaymentCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// Processes (Execute) the command to do its job. It is the heart of the command that actually acts.
        /// </summary>
        /// <param name="message"></param>
        public override void Process(AgentResponse message)
        {
            // Every message, including the null that starts the flow, puts the terminal into
            // GET_USER_INPUT before it is dispatched.
            Worker.State = TerminalState.GET_USER_INPUT;
            if (message == null)
            {
                // A null message starts a new charge: the steps and transaction state are reset
                // before ProcessReversal reads the selected check.
                Worker.PaymentSteps = PaymentSteps.CARD_PAYMENT;
                Worker.TransactionStates = TransactionStates.Init;
                ProcessReversal();
                // The message is null here, so the type part of the log entry is the empty string.
                Worker.LogCommandActivity(nameof(ReversalPaymentCommand), nameof(Process), message?.Type.ToString() ?? "", ", State--" + Worker.State + ", PaymentSteps--" + Worker.PaymentSteps + ", TransactionState--" + Worker.TransactionStates + ", Message--" + message);
            }
            else
            {
                Worker.LogCommandActivity(nameof(ReversalPaymentCommand), nameof(Process), message?.Type.ToString() ?? "", ", State--" + Worker.State + ", PaymentSteps--" + Worker.PaymentSteps + ", TransactionState--" + Worker.TransactionStates + ", Message--" + message);
                // Message types without a case below are logged and then ignored.
                switch (message.Type)
                {
                    case MessageType.ReceivedText:
                        ProcessPrintText(message.Dfs13PrintText);
                        break;
                    case MessageType.LocalMode:
                        ProcessLocalMode(message.Dfs13LocalMode);
                        break;
                    case MessageType.Device:
                        DeviceAttribute jsonObject = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ProcessJson(jsonObject);
                        break;
                    case MessageType.TerminalReady:
                        ProcessTerminalReady();
                        break;
                }
            }
        }

        private void ProcessTerminalReady()
        {
            // ProcessLocalMode stores this receipt after a successful Pay call.
            PrintMsg checkReceipt = Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");

            // In these three success states the check receipt is sent once. Its session entry is
            // then cleared so a later TerminalReady does not print it again.
            if (Worker.TransactionStates == TransactionStates.CardPaymentSuccessWithAmount ||
               Worker.TransactionStates == TransactionStates.CardPaymentInPartial ||
               Worker.TransactionStates == TransactionStates.CardRefundSuccess)
            {
                if (checkReceipt != null)
                {
                    Worker.SendJson(checkReceipt);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }

                // A partial payment becomes ShowNextPayment. The following TerminalReady reaches
                // the ShowNextPayment branch below, and because the check is still selected, it
                // goes back to PaymentNegative.
                if (Worker.TransactionStates == TransactionStates.CardPaymentInPartial)
                {
                    Worker.TransactionStates = TransactionStates.ShowNextPayment;
                    return;
                }
                if (Worker.TransactionStates == TransactionStates.CardRefundSuccess)
                {
                    Worker.TransactionStates = TransactionStates.ShowThankYou;
                    return;
                }
                // A full payment leads to the loyalty request when IsLoyaltyEnabled is set.
                // Otherwise it becomes ShowThankYou, which the next TerminalReady handles in the
                // final branch.
                if (this.IsLoyaltyEnabled)
                {
                    Worker.PaymentSteps = PaymentSteps.LOYALTY_REQUEST;
                    Worker.TransactionStates = TransactionStates.LOYALTY_REQUEST;
                    return;
                }

                Worker.TransactionStates = TransactionStates.ShowThankYou;
            }
            else if (Worker.TransactionStates == TransactionStates.INVALID_CURRENCY)
            {
                ShowInvalidCurrency();
                // After an error screen the state returns to Init when the payment step is MENU.
                // Any other step moves it to LOYALTY_REQUEST.
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.MENU ? TransactionStates.Init : TransactionStates.LOYALTY_REQUEST;
            }
            else if (Worker.TransactionStates == TransactionStates.CONNECTION_ERROR)
            {
                ShowConnectionError();
                Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.MENU ? TransactionStates.Init : TransactionStates.LOYALTY_REQUEST;
            }
            else
            {
                // ProcessLocalMode clears SelectedCheck after a full payment, a connection error
                // or an invalid currency, so a null check here means the check is no longer open.
                CheckInfo SelectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
                // ShowNextPayment is reset to Init after navigating, and nothing else is done.
                if (Worker.TransactionStates == TransactionStates.ShowNextPayment)
                {
                    Worker.NavigateToCommand(SelectedCheck == null ? "CashierMenu" : "PaymentNegative");
                    Worker.TransactionStates = TransactionStates.Init;
                    return;
                }

                if (Worker.TransactionStates == TransactionStates.CardPaymentFailed)
                {

                    // A failed card payment shows the BILL_ALREADY_PAYED status and then moves the
                    // state on by the same MENU rule as the error branches.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                    Worker.TransactionStates = Worker.PaymentSteps == PaymentSteps.MENU ? TransactionStates.Init : TransactionStates.LOYALTY_REQUEST;
                }
                else if (SelectedCheck == null || Worker.TransactionStates == TransactionStates.ShowThankYou)
                {
                    // The check count is read as a string and only parsed on the right of the
                    // short-circuit condition below. It must be numeric whenever it is reached,
                    // because int.Parse throws otherwise.
                    String selectedSalesPointCheckCount = Worker.GetSessionObject<String>("SelectedSalesPointCheckCount");
                    ScriptCommand CashierMenuConfig = Worker.GetCommandConfig("CashierMenu");

                    // With no check left, a cashier menu with exactly one feature and at most two
                    // checks at the sales point, the session ends through AdminFinish. For
                    // example, a count of "2" finishes, while "3" returns to CashierMenu.
                    if ((SelectedCheck == null) && CashierMenuConfig.Settings.Features.Count == 1 && int.Parse(selectedSalesPointCheckCount) <= 2)
                    {
                        // Only the REMEMBER_ME auto-login keeps a session entry, and it is cleared
                        // before finishing.
                        if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject("AutoLogin", null);
                        }
                        Worker.AdminFinish();

                    }
                    else
                    {
                        Worker.NavigateToCommand(SelectedCheck == null ? "CashierMenu" : "PaymentNegative");
                    }
                }
                else
                {
                    // Reached when a check is still selected and the state is neither
                    // ShowNextPayment, CardPaymentFailed nor ShowThankYou.
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                }

            }
        }

        public override void ProcessLocalMode(LocalMode msg)
        {
            // The state is marked PENDING first. Every early return below leaves it at PENDING,
            // and only a completed Pay call replaces it.
            Worker.TransactionStates = TransactionStates.PENDING;
            IList<string> listPrintMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string merchantReceipt = null;
            string customerReceipt = null;
            // Text lines collected by ProcessPrintText give the receipts: one line is the customer
            // receipt only, two or more give merchant then customer receipt; further lines are ignored.
            if (listPrintMessage != null && listPrintMessage.Count > 0)
            {
                if (listPrintMessage.Count == 1)
                {
                    customerReceipt = listPrintMessage[0];
                }
                else
                {
                    merchantReceipt = listPrintMessage[0];
                    customerReceipt = listPrintMessage[1];
                }
            }
            // The collected lines are dropped before any early return, so the next payment starts
            // with an empty list.
            Worker.SetSessionObject("PrintMessage", null);
            CheckInfo selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            if (selectedCheck == null)
            {
                return;
            }
            CheckInfo lastCheckInfo = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            // A nonzero terminal result means the card step failed. The check is unlocked and no
            // payment is sent to the server.
            if (msg.Result != 0)
            {
                UnLockCheck(selectedCheck);
                Worker.SetSessionObject("LastCheckPaid", null);
                return;
            }

            string cashierId = Worker.GetSessionObject<String>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }

            string salesPointId = Worker.SalesPoint.ToString();
            // StartCardPayment stored this amount. Zero stops processing here without calling the
            // server.
            int amount = Worker.GetSessionObject<int>("AmountPaid");

            if (amount == 0)
            {
                return;
            }

            // Both branches raise the check's sequence number by one before Pay. The failure
            // branches below lower it again.
            if (lastCheckInfo != null && lastCheckInfo.Id != "0" && selectedCheck.Id == lastCheckInfo.Id)
            {
                selectedCheck.SequnceNbr = selectedCheck.SequnceNbr + 1;

            }
            else
            {
                selectedCheck.SequnceNbr = selectedCheck.SequnceNbr + 1;
            }

            string sessionId = Worker.GetSessionObject<string>("SessionId");
            var LastCheckPaymentInfo = Worker.GetSessionObject<CheckInfo>("LastCheckPaid");
            // The local-mode message carries the charged total, plus tip and surcharge from the
            // last paid check, with "0" when there is none. For example, a stored tip of 100 is
            // sent as "100".
            msg.TotalAmount = amount.ToString();
            msg.SurchargeAmount = LastCheckPaymentInfo?.LocalMode != null ? Convert.ToInt32(LastCheckPaymentInfo.LocalMode.SurchargeAmount).ToString() : "0";
            msg.TipAmount = LastCheckPaymentInfo?.LocalMode != null ? Convert.ToInt32(LastCheckPaymentInfo.LocalMode.TipAmount).ToString() : "0";
            // The check's PaymentDue, the receipts and the adjusted local-mode message all go to
            // the server in one Pay call, and the returned status drives the states below.
            PaymentStatus status = Worker.PosClient.Pay(cashierId, salesPointId, Worker.TerminalId, Worker.CurrencyCode, selectedCheck.Id, selectedCheck.PaymentDue, customerReceipt, merchantReceipt, "03", "1", sessionId, msg, selectedCheck.ReceiptNo, selectedCheck.SequnceNbr);
            // Connection is checked after the call, and on disconnect the returned status is not
            // read at all.
            if (!Worker.PosClient.IsServerConnected)
            {

                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.CONNECTION_ERROR;
            }
            else
            {

                if (status.Success)
                {
                    PrintMsg receiptData;
                    // An AmountDue of zero means the check is settled, so all per-check session
                    // entries are cleared. The receipt, if one was returned, waits for
                    // TerminalReady.
                    if (status.AmountDue == 0)
                    {
                        Worker.SetSessionObject("LastTrasNxtInfo", null);
                        receiptData = GetECRReceipt(selectedCheck, status.PrintData);
                        Worker.SetSessionObject("SelectedCheckPrintData", receiptData);
                        Worker.SetSessionObject("LastCheckPaid", null);
                        Worker.SetSessionObject("SelectedCheck", null);
                        // GetECRReceipt returns null without a cashier id, so the flow skips
                        // printing and thanks the customer directly.
                        if (receiptData == null)
                        {

                            Worker.TransactionStates = TransactionStates.ShowThankYou;
                        }
                        else
                        {

                            Worker.TransactionStates = TransactionStates.CardPaymentSuccessWithAmount;
                        }
                    }
                    else
                    {
                        // A remaining balance keeps the check selected and remembered as
                        // LastTrasNxtInfo. Its PaymentDue becomes the new balance, so an AmountDue
                        // of 400 leaves "400".
                        Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                        receiptData = GetECRReceipt(selectedCheck, status.PrintData);
                        Worker.SetSessionObject("SelectedCheckPrintData", receiptData);
                        selectedCheck.PaymentDue = Convert.ToString(status.AmountDue);
                        Worker.TransactionStates = receiptData != null ? TransactionStates.CardPaymentInPartial : TransactionStates.ShowNextPayment;
                    }
                }
                else
                {
                    // Response code "15" maps to INVALID_CURRENCY. The check and any pending
                    // receipt are cleared so TerminalReady shows the currency error.
                    if (status.RespCode == "15")
                    {
                        // Lowering the sequence number undoes the increment made before Pay.
                        selectedCheck.SequnceNbr--;
                        Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                        Worker.SetSessionObject("SelectedCheckPrintData", null);
                        Worker.SetSessionObject("SelectedCheck", null);
                        Worker.TransactionStates = TransactionStates.INVALID_CURRENCY;
                    }
                    else
                    {
                                              
                        // Any other failure keeps the check selected with its sequence number
                        // restored, and TerminalReady shows the failed-payment status.
                        selectedCheck.SequnceNbr--;
                        Worker.SetSessionObject("LastTrasNxtInfo", selectedCheck);
                        Worker.TransactionStates = TransactionStates.CardPaymentFailed;
                    }
                }
            }
        }

        private void ProcessPrintText(ReceivedText msg)
        {
            // Each text message adds one line, and the list lives in the session until
            // ProcessLocalMode reads and clears it.
            IList<string> listPrintMessage = Worker.GetSessionObject<IList<string>>("PrintMessage");
            if (listPrintMessage == null)
            {
                listPrintMessage = new List<string>();
            }
            listPrintMessage.Add(msg.Text);
            Worker.SetSessionObject("PrintMessage", listPrintMessage);
        }

        /// <summary>
        /// Starts a card payment for the due amount of the selected check.
        /// </summary>
        private void ProcessReversal()
        {
            // Reads the check whose due amount is to be charged.
            CheckInfo SelectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            
            // With no selected check there is nothing to charge, so the cashier menu is shown.
            if (SelectedCheck == null)
            {
              
                Worker.NavigateToCommand("CashierMenu");
            }
            else
            {
                
                // Math.Abs makes a negative due positive, e.g. "-1000" becomes 1000. PaymentDue
                // must be an integer string, or int.Parse throws.
                int DebitAmount = Math.Abs(int.Parse(SelectedCheck.PaymentDue));
                StartCardPayment(DebitAmount.ToString());
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            CheckInfo SelectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            // A reply without device attributes is ignored and leaves the state unchanged.
            if (msg.Da == null)
            {
                return;
            }

            if (msg.Da?.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ResultItem result = msg.Da.T2Ra.Results.First();

                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    // These result ids from the amount entry leave this command. The choice of
                    // target depends only on whether a check is still selected.
                    if (result.Id == 67 || result.Id == 69 || result.Id == 70 ||
                        result.Id == 71 || result.Id == 74)
                    {
                        Worker.NavigateToCommand(SelectedCheck == null ? "CashierMenu" : "PaymentNegative");
                        return;
                    }
                }

                // When the amount is entered, start the card payment
                // with the charge details.  
                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    CheckInfo LastCheckPaymentInfo = Worker.GetSessionObject<CheckInfo>("LastCheckPaid");
                    if (SelectedCheck == null)
                    {
                        // With no check, Process(null) resets the states, and ProcessReversal then
                        // navigates to CashierMenu.
                        Process(null);
                    }
                    else
                    {
                        // The charge is the absolute due plus tip and surcharge of the last paid
                        // check, e.g. due -1000, tip 100, surcharge 50 gives 1150.
                        int Amount = Math.Abs(int.Parse(SelectedCheck.PaymentDue)) +
                            (LastCheckPaymentInfo?.LocalMode != null ? Convert.ToInt32(LastCheckPaymentInfo.LocalMode.TipAmount) : 0) +
                            (LastCheckPaymentInfo?.LocalMode != null ? Convert.ToInt32(LastCheckPaymentInfo.LocalMode.SurchargeAmount) : 0);
                        StartCardPayment(Amount.ToString());
                    }
                }
            }
            else
            {
                // A reply with no results also leaves this command by the same rule.
                Worker.NavigateToCommand(SelectedCheck == null ? "CashierMenu" : "PaymentNegative");
            }
        }

        /// <summary>
        /// Expects an integer string, since int.Parse throws otherwise. Callers pass values built
        /// from an int.
        /// </summary>
        private void StartCardPayment(String amount)
        {
            // CardPayment is only set while the request is sent. PENDING then holds until the
            // terminal's LocalMode result arrives.
            Worker.TransactionStates = TransactionStates.CardPayment;
            // ProcessLocalMode reads this stored amount back as the total to report.
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs { TerminalId = Worker.TerminalId, Object = Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId, amount, "50") });
            Worker.TransactionStates = TransactionStates.PENDING;
        }

        private void ShowEnterNewAmount()
        {
            // Builds a one-query amount prompt as a type 998, action 3 request, the same type and
            // action pair that ProcessJson reacts to.
            DeviceAttribute message = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new Query[] {
                            new Query()
                            {
                                Id = (int)QueryCommands.AMOUNT,
                                Exp = 2,
                                Currmode = 0,
                                Mode = 1,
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
        /// Gets the ECR receipt.
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check, String printData)
        {
            // Without a cashier id no receipt is requested. The null result makes ProcessLocalMode
            // choose ShowThankYou or ShowNextPayment instead of a printing state.
            string cashierId = Worker.GetSessionObject<String>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return null;
            }
            string salesPoint = Worker.SalesPoint.ToString();

            // The server builds the receipt from the check id and the print data returned by Pay.
            return Worker.PosClient.GetECRReceipt(cashierId, salesPoint, Worker.TerminalId, check.Id, printData);
        }
    }
}
