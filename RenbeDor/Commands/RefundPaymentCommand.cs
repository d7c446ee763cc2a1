/*
 * Runs a payment step on a terminal, driven by agent messages. A null message opens the step and
 * sends the enabled-features menu. The JSON reply from that menu either starts a card payment for
 * the check's due amount or unlocks the check and leaves. Printed text lines are collected in the
 * session until the local-mode result arrives. ProcessLocalMode then posts the payment through the
 * POS client and records the outcome in Worker.TransactionStates, which ProcessTerminalReady reads
 * on the next READY message to send the receipt, show an error, or navigate. Session keys such as
 * SelectedCheck, AmountPaid, PrintMessage and FreeSale carry state between these calls, so
 * StartCardPayment has to store AmountPaid before the local-mode result can be posted.
 */
using System.Collections.Generic;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using Newtonsoft.Json;
using System;
using System.Linq;
using Util = RenbeDor.Common.Util;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Command bound to a name, step, worker and script through BaseCommand; it keeps no fields of
    /// its own, so all state between messages lives on Worker and in its session store.
    /// </summary>
    class RefundPaymentCommand : BaseCommand
    {
        public RefundPaymentCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// Entry point for every agent message. It marks the terminal PROCESSING before anything
        /// else, including the null case, then dispatches on the message type.
        /// </summary>
        public override void Process(AgentResponse message)
        {
            Worker.State = TerminalState.PROCESSING;

            // A null message means the step is being entered. It is also sent from ProcessJson
            // when option "1" is chosen with no selected check, which shows the menu again.
            if (message is null)
            {
                Worker.PaymentSteps = PaymentSteps.REFUND_CONFIRMATION;
                Worker.TransactionStates = TransactionStates.MANAGE_CHECK;
                ShowEnabledFeatures();
                Worker.LogCommandActivity(nameof(RefundPaymentCommand), nameof(Process), $"{message?.Type}", $", State--{Worker.State}, PaymentSteps--{Worker.PaymentSteps}, TransactionState--{Worker.TransactionStates}, Message--{message}");

                return;
            }

            Worker.LogCommandActivity(nameof(RefundPaymentCommand), nameof(Process), $"{message?.Type}", $", State--{Worker.State}, PaymentSteps--{Worker.PaymentSteps}, TransactionState--{Worker.TransactionStates}, Message--{message}");

            // Message types not listed below are only logged and otherwise ignored.
            switch (message.Type)
            {
                case MessageType.PRINT_TEXT:
                    ProcessPrintText(message.Dfs13PrintText);
                    break;
                case MessageType.JSON:
                    // The JSON payload is parsed into a DeviceAttribute first; ProcessJson then
                    // returns at once if its Da part is null.
                    var json = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    ProcessJson(json);
                    break;
                case MessageType.LOCAL_MODE:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
                case MessageType.READY:
                    ProcessTerminalReady();
                    break;
            }
        }

        /// <summary>
        /// Acts on the TransactionStates value left by ProcessLocalMode. For example, PAYMENT_DUE
        /// sends the stored receipt and becomes PAYMENT_DUE_COMPLETED; because SelectedCheck is
        /// still set in that case, the next READY navigates to PaymentNegative and resets to
        /// MANAGE_CHECK.
        /// </summary>
        private void ProcessTerminalReady()
        {
            var checkPrintMessage = Worker.GetSessionObject<PrintMsg>("SelectedCheckPrintData");

            if (Worker.TransactionStates == TransactionStates.PAYMENT_COMPLETED ||
                Worker.TransactionStates == TransactionStates.PAYMENT_DUE ||
                Worker.TransactionStates == TransactionStates.TIP_COMPLETE)
            {
                // The stored receipt is cleared right after sending, so a repeated READY in the
                // same state does not print it twice.
                if (checkPrintMessage != null)
                {
                    Worker.SendJson(checkPrintMessage);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                }

                if (Worker.TransactionStates == TransactionStates.PAYMENT_DUE)
                {
                    Worker.TransactionStates = TransactionStates.PAYMENT_DUE_COMPLETED;
                }
                else if (Worker.TransactionStates == TransactionStates.TIP_COMPLETE)
                {
                    Worker.TransactionStates = TransactionStates.FINISH;
                }
                else
                {
                    // A fully paid check moves to PROCESS_LOYALTY with the GENERATE_LOYALTY_CHECK
                    // step when loyalty is enabled, and otherwise to FINISH.
                    if (IsLoyaltyEnabled)
                    {
                        Worker.PaymentSteps = PaymentSteps.GENERATE_LOYALTY_CHECK;
                        Worker.TransactionStates = TransactionStates.PROCESS_LOYALTY;
                    }
                    else
                    {
                        Worker.TransactionStates = TransactionStates.FINISH;
                    }
                }
            }

            else if (Worker.TransactionStates == TransactionStates.INVALID_CURRENCY)
            {
                ShowInvalidCurrency();
                // After the error is shown, the state returns to MANAGE_CHECK only when
                // PaymentSteps is PAYMENT_CONFIRMATION; in every other step it becomes
                // PROCESS_LOYALTY.
                Worker.TransactionStates = (Worker.PaymentSteps == PaymentSteps.PAYMENT_CONFIRMATION) ? TransactionStates.MANAGE_CHECK : TransactionStates.PROCESS_LOYALTY;
            }
            else if (Worker.TransactionStates == TransactionStates.NO_CONNECTION)
            {
                ShowConnectionError();
                Worker.TransactionStates = (Worker.PaymentSteps == PaymentSteps.PAYMENT_CONFIRMATION) ? TransactionStates.MANAGE_CHECK : TransactionStates.PROCESS_LOYALTY;
            }
            else
            {
                var selectCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
                // This branch returns early so that the NO_MONEY_RECEIVED and FINISH handling
                // below never runs for a partial payment that has already printed.
                if (Worker.TransactionStates == TransactionStates.PAYMENT_DUE_COMPLETED)
                {
                    // In a free sale the flag is reset and the admin session ends instead of
                    // navigating; in both cases the state is reset to MANAGE_CHECK.
                    if (Worker.GetSessionObject<bool>("FreeSale"))
                    {
                        Worker.SetSessionObject("FreeSale", false);
                        Worker.AdminFinish();
                    }
                    else
                        Worker.NavigateToCommand(selectCheck == null ? "CashierMenu" : "PaymentNegative");

                    Worker.TransactionStates = TransactionStates.MANAGE_CHECK;
                    return;
                }

                if (Worker.TransactionStates == TransactionStates.NO_MONEY_RECEIVED)
                {
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
                    Worker.TransactionStates = (Worker.PaymentSteps == PaymentSteps.PAYMENT_CONFIRMATION) ? TransactionStates.MANAGE_CHECK : TransactionStates.PROCESS_LOYALTY;
                }
                else if (selectCheck is null ||Worker.TransactionStates == TransactionStates.FINISH)
                {
                    // Shortcut exit when no check is selected, the CashierMenu config has exactly
                    // one feature and the sales point has at most two checks; for example "2" with
                    // one feature ends the session. int.Parse is reached only when the first two
                    // conditions hold, and it throws if the count is missing or not numeric.
                    var selectedCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
                    var cashierCommand = Worker.GetCommandConfig("CashierMenu");
                    if (selectCheck == null && cashierCommand.Settings.Features.Count == 1 && int.Parse(selectedCheckCount) <= 2)
                    {
                        // With REMEMBER_ME auto-login, the stored AutoLogin entry is cleared
                        // before the session ends.
                        if(Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                            Worker.SetSessionObject("AutoLogin",null);
                        Worker.AdminFinish();
                        return;
                    }

                    if (Worker.GetSessionObject<bool>("FreeSale"))
                    {
                        Worker.SetSessionObject("FreeSale", false);
                        Worker.AdminFinish();
                    }
                    else
                    {
                        Worker.NavigateToCommand(selectCheck == null ? "CashierMenu" : "PaymentNegative");
                    }
                }
                else
                    ShowPaymentStatus((int)StatusMessagesId.BILL_ALREADY_PAYED);
            }
        }

        /// <summary>
        /// Called after the card terminal reports its result. It posts the payment to the POS and
        /// sets TransactionStates for ProcessTerminalReady. Every early return before Pay leaves
        /// the state at IN_PROCESS.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            Worker.TransactionStates = TransactionStates.IN_PROCESS;
            var printMessageList = Worker.GetSessionObject<IList<string>>("PrintMessage");
            string paidMessage = null;
            string retreatMessage = null;
            // One collected line is taken as the retreat text. With two or more lines, the first
            // is the paid text and the second the retreat text, and any further lines are dropped.
            if (printMessageList != null && printMessageList.Count > 0)
            {
                if (printMessageList.Count == 1)
                {
                    retreatMessage = printMessageList[0];
                }
                else
                {
                    paidMessage = printMessageList[0];//paid col1
                    retreatMessage = printMessageList[1];
                }
            }
            // The list is cleared before any early return, so the next payment starts collecting
            // into an empty list.
            Worker.SetSessionObject("PrintMessage", null);

            CheckInfo currentCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            if (currentCheck is null) return;

            var freeSale = Worker.GetSessionObject<bool>("FreeSale");
            // Only results 0 and 3 go on. Result 3 with a RejectionSource other than "0" ends the
            // attempt: the check is unlocked (unless this is a free sale) and deselected.
            if (msg.Result is not 0 and not 3) return;

            if (msg.Result == 3 && msg.RejectionSource != "0")
            {
                if (!freeSale)
                    UnLockCheck(currentCheck);

                Worker.SetSessionObject("SelectedCheck", null);

                return;
            }

            // Without a cashier id, or with a stored AmountPaid of zero, nothing is posted.
            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (string.IsNullOrEmpty(cashierId))
                return;

            var office = Worker.SalesPoint.ToString();
            var amountPaid = Worker.GetSessionObject<int>("AmountPaid");
            if (amountPaid == 0)
                return;

            CheckInfo lastCheckPaid = Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo");
            // Both branches add one, so the sequence number always advances before Pay. For
            // example, 4 is sent as 5, and a failed reply sets it back to 4.
            if (lastCheckPaid != null && lastCheckPaid.Id != "0" && currentCheck.Id == lastCheckPaid.Id)
            {
                currentCheck.SequnceNbr = currentCheck.SequnceNbr + 1;
            }
            else
            {
                currentCheck.SequnceNbr = currentCheck.SequnceNbr + 1;
            }

            // The free-sale flag is copied onto the POS client before Pay so the request is built
            // with it.
            Worker.PosClient.IsFreeSale = Worker.GetSessionObject<bool>("FreeSale");

            string sessionid = Worker.GetSessionObject<string>("SessionId");
            // The amount is sent as the decimal string of AmountPaid, and the selected check
            // supplies the id, receipt number and the new sequence number.
            var output = Worker.PosClient.Pay(cashierId, office, Worker.TerminalId, Worker.CurrencyCode, currentCheck.Id, Convert.ToString(amountPaid), retreatMessage, paidMessage, "03", "1", sessionid, msg, currentCheck.ReceiptNo, currentCheck.SequnceNbr);

            // Connection loss is checked before output is read. The check is dropped and
            // NO_CONNECTION makes the next READY show the connection error.
            if (!Worker.PosClient.IsServerConnected)
            {
                Worker.SetSessionObject("SelectedCheck", null);
                Worker.TransactionStates = TransactionStates.NO_CONNECTION;
                return;
            }

            if (output.Success)
            {
                // A zero AmountDue means the check is settled: the retry markers and the selected
                // check are cleared and the receipt is kept for READY. A null receipt, for example
                // with no cashier id, skips straight to FINISH.
                if (output.AmountDue == 0)
                {
                    Worker.SetSessionObject("LastTrasNxtInfo", null);
                    var ticketReceipt = GetECRReceipt(currentCheck, output.PrintData);
                    Worker.SetSessionObject("SelectedCheckPrintData", ticketReceipt);
                    currentCheck.isPaymentCompleted = true;

                    Worker.SetSessionObject("SelectedCheck", null);
                    Worker.SetSessionObject("LastCheckPaid", null);

                    if (ticketReceipt == null)
                    {
                        Worker.TransactionStates = TransactionStates.FINISH;
                        return;
                    }

                    Worker.TransactionStates = TransactionStates.PAYMENT_COMPLETED;

                    return;
                }

                // A partial payment keeps SelectedCheck and records the remaining amount. For
                // example, an AmountDue of -250 is stored as "-250", and option "1" in ProcessJson
                // later charges Math.Abs of it, 250.
                Worker.SetSessionObject("LastTrasNxtInfo", currentCheck);

                var ticketReceiptWithAmountDue = GetECRReceipt(currentCheck, output.PrintData);
                Worker.SetSessionObject("SelectedCheckPrintData", ticketReceiptWithAmountDue);
                currentCheck.PaymentDue = Convert.ToString(output.AmountDue);
                Worker.TransactionStates = (ticketReceiptWithAmountDue != null)
                    ? TransactionStates.PAYMENT_DUE
                    : TransactionStates.PAYMENT_DUE_COMPLETED;
            }
            else
            {
                // Response code "15" drops the check and the print data and sets INVALID_CURRENCY.
                // Any other failure keeps the check selected and sets NO_MONEY_RECEIVED; both undo
                // the sequence increment.
                if (output.RespCode == "15")
                {
                    currentCheck.SequnceNbr--;
                    Worker.SetSessionObject("LastTrasNxtInfo", currentCheck);
                    Worker.SetSessionObject("SelectedCheckPrintData", null);
                    Worker.SetSessionObject("SelectedCheck", null);

                    Worker.TransactionStates = TransactionStates.INVALID_CURRENCY;
                    return;
                }

                currentCheck.SequnceNbr--;
                Worker.SetSessionObject("LastTrasNxtInfo", currentCheck);

                Worker.TransactionStates = TransactionStates.NO_MONEY_RECEIVED;
            }
        }

        /// <summary>
        /// Appends each printed line to the session list that ProcessLocalMode reads and clears, so
        /// the order of arrival decides which line is the paid text and which the retreat text.
        /// </summary>
        private void ProcessPrintText(ReceivedText msg)
        {
            var printMessages = Worker.GetSessionObject<IList<string>>("PrintMessage") ?? new List<string>();
            printMessages.Add(msg.Text);
            Worker.SetSessionObject("PrintMessage", printMessages);
        }

        /// <summary>
        /// Handles the reply to the menus sent by ShowEnabledFeatures and ShowRefundConfirmation,
        /// using only the first result of the reply.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            var currentCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            if (msg.Da == null) return;
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var selected = msg.Da.T2Ra.Results.First();

                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    // These result ids leave the step: a free sale ends the admin session,
                    // otherwise the flow goes to CashierMenu or PaymentNegative depending on
                    // whether a check is selected.
                    if (selected.Id == 67 || selected.Id == 69 || selected.Id == 70 || selected.Id == 71 || selected.Id == 74) // ESCAPE
                    {
                        if (Worker.GetSessionObject<bool>("FreeSale"))
                        {
                            Worker.SetSessionObject("FreeSale", false);
                            Worker.AdminFinish();
                            return;
                        }

                        Worker.NavigateToCommand((currentCheck == null) ? "CashierMenu" : "PaymentNegative");
                        return;
                    }
                }


                // Reply to the enabled-features menu. Value "1" pays the due amount by card, value
                // "2" abandons the check, and any other value does nothing.
                if (msg.Da.Type == 999 && msg.Da.Action == 998)
                {
                    if (selected.Value == "1")
                    {
                        if (currentCheck == null)
                        {
                            Process(null);
                            return;
                        }
                        // int.Parse throws if PaymentDue is empty or not numeric. Math.Abs turns a
                        // negative due into a positive amount to charge.
                        int amount = Math.Abs(int.Parse(currentCheck.PaymentDue));
                        StartCardPayment(amount.ToString());
                    }
                    else if (selected.Value == "2")
                    {
                        bool freeSale = Worker.GetSessionObject<bool>("FreeSale");
                        if (freeSale)
                        {
                            Worker.SetSessionObject("FreeSale", false);
                            Worker.AdminFinish();
                            return;
                        }

                        // Outside a free sale the check is unlocked and deselected before
                        // returning to the cashier menu.
                        UnLockCheck(currentCheck);

                        Worker.SetSessionObject("SelectedCheck", null);
                        Worker.NavigateToCommand("CashierMenu");
                        return;
                    }
                }
            }
            else
            {
                // A reply with no results exits the same way as the escape ids above.
                if (Worker.GetSessionObject<bool>("FreeSale"))
                {
                    Worker.SetSessionObject("FreeSale", false);
                    Worker.AdminFinish();
                    return;
                }

                Worker.NavigateToCommand((currentCheck == null) ? "CashierMenu" : "PaymentNegative");
            }
        }

        /// <summary>
        /// Stores AmountPaid and sends a card-payment request with code "68". Unlike
        /// StartCardPayment, it leaves TransactionStates unchanged.
        /// </summary>
        private void StartLoyaltyCardPayment(string amount)
        {
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));

            var messageObject = new OnePaTSendEventArgs
            {
                TerminalId = Worker.TerminalId,
                Object = Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId, amount,
                    "68")
            };

            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(messageObject);
        }

        private void StartCardPayment(string amount)
        {
            // NONE is set while the request is sent, and IN_PROCESS only after SendXmlToCynolia
            // returns.
            Worker.TransactionStates = TransactionStates.NONE;
            // Stored as an int so that ProcessLocalMode can check it against zero and pass it to
            // Pay; int.Parse throws on a non-numeric amount.
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));
            var messageObject = new OnePaTSendEventArgs
            {
                TerminalId = Worker.TerminalId,
                Object = Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId, amount,
                    "49")
            };
            // The request goes out through the shared OnePayAtTable message handler, keyed by this
            // worker's terminal id and the ECR id.
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(messageObject);

            Worker.TransactionStates = TransactionStates.IN_PROCESS;
        }


        /// <summary>
        /// Sends a single confirmation query with id 72, limited to values 1 through 8. A reply
        /// with Type 998 and Action 3 is handled by the escape check in ProcessJson.
        /// </summary>
        private void ShowRefundConfirmation()
        {
            var message = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 998, //Confirmation
                    Action = 3, //T2R
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 0,
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 72,
                                Mode = 0,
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
        /// Sends the selection menu whose reply ProcessJson handles as Type 999, Action 998.
        /// Nothing is sent when no feature is enabled, although the options come from AllFeatures.
        /// </summary>
        private void ShowEnabledFeatures()
        {
            if (EnabledFeatures.Length == 0)
            {
                return;
            }

            var message = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 999, //EnabledFeature Item,
                    Action = 998, //Message
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 1,
                                Time = 0,
                                Numbering = 1,
                                Mode = 6, //Selection
                                Target = 1, //Text field
                                Title = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                Options = AllFeatures.ToArray()
                            }
                        }
                    }
                }
            };

            Worker.SendJson(message);
        }

        /// <summary>
        /// Returns null when no cashier id is stored, which ProcessLocalMode treats the same as
        /// having no receipt to print.
        /// </summary>
        private PrintMsg GetECRReceipt(CheckInfo check, string printData)
        {
            var cashierId = Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
                return null;

            var office = Worker.SalesPoint.ToString();
            return Worker.PosClient.GetECRReceipt(cashierId, office, Worker.TerminalId, check.Id, printData);
        }

        /// <summary>
        /// Cancellation needs no extra cleanup here and is handled by BaseCommand.
        /// </summary>
        public override void Cancel(AgentResponse message)
        {
            base.Cancel(message);
        }
    }
}
