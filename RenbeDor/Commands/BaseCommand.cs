/*
 * Drives one step of a terminal's scripted flow: the command reads its feature list from the
 * script, shows a menu, and acts on the device's answers. Every outgoing screen, print job and
 * card request goes through the shared Worker as JSON, and each screen first sets the worker's
 * state. Process(null) builds the menu, and a device reply with Type 999 and Action 998 comes back
 * through Process to run the chosen feature by its 1-based position. ProcessCheck checks a check's
 * currency and amount due, then stores it in the session and starts a payment command. LockCheck
 * and UnLockCheck pass lock requests to the POS client using session and worker data.
 */
using CyreNor;
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenbeDor.Commands
{
    /// <summary>
    /// Holds the behaviour that derived commands share; the virtual methods are the points where a
    /// command changes how it handles messages.
    /// </summary>
    internal class BaseCommand : ICommand
    {
        /// <summary>
        /// Every send, state change, session value and POS call in this class goes through this
        /// worker.
        /// </summary>
        protected readonly ITerminalWorker Worker;
        /// <summary>
        /// Command definitions keyed by name; the constructor and the menu builder look up entries
        /// here, so Name must exist as a key.
        /// </summary>
        protected readonly Script Script;

        #region variables
        private bool _isPaymentInitiated;
        private bool _isLoyaltyCardRead;
        private bool _isLoyaltyTrnxInitiated;
        private bool _isLoyaltyCmdSent;
        private bool _isLoyaltyCmdDispTxtRecvd;
        private int _sequnceNbr;
        /// <summary>
        /// Read once in the constructor from the global settings, so a later settings change does
        /// not reach an existing command instance.
        /// </summary>
        private bool _isLoyaltyEnabled;
        #endregion

        #region Props
       
        public bool IsLoyaltyEnabled
        {
            get { return this._isLoyaltyEnabled; }
        }

        public bool IsLoyaltyTrnxInitiated
        {
            get { return this._isLoyaltyTrnxInitiated; }
            set { this._isLoyaltyTrnxInitiated = value; }
        }

        #endregion

        /// <summary>
        /// The script must hold an entry for name, because both feature arrays are built from
        /// Script.Commands[name] at construction time.
        /// </summary>
        public BaseCommand(string name, string step, ITerminalWorker worker, RenbeDor.Models.Script script)
        {
            this.Worker = worker;
            this.Script = script;
            this.Name = name;
            this.Step = step;
            // Keeps only the feature keys whose value is true, in the order the settings list
            // them; that order sets the menu numbering. Example: {Pay:true, Split:false, Tip:true}
            // gives [Pay, Tip], while AllFeatures gives all three keys.
            this.EnabledFeatures = script.Commands[this.Name].Settings.Features.Where(x => x.Value).Select(x => x.Key).ToArray();
            this.AllFeatures = script.Commands[this.Name].Settings.Features.Select(x => x.Key).ToArray();

            this._isLoyaltyEnabled = OnePayAtTable.Instance.GetSettingsObject<bool>("Loyalty");
        }

        public string[] AllFeatures { get; private set; }
        public string Name
        {
            get;
            private set;
        }

        public string Step
        {
            get;
            private set;
        }

        public int SequnceNbr
        {
            get { return _sequnceNbr; }
            set { _sequnceNbr = value; }
        }

        public string[] EnabledFeatures { get; private set; }

        /// <summary>
        /// "Init" marks that no screen is waiting for card removal. Any other value is navigated
        /// to; otherwise the admin flow finishes. The marker is then reset so the next removal ends
        /// the flow again.
        /// </summary>
        public void HandleCardRemove(AgentResponse message)
        {
            if (this.Worker.CardRemoveToScreen != "Init")
            {
                this.Worker.NavigateToCommand(this.Worker.CardRemoveToScreen, null);
            }
            else
            {
                this.Worker.AdminFinish();
            }

            this.Worker.State = TerminalState.AgentProcessing;
            this.Worker.CardRemoveToScreen = "Init";
        }

        /// <summary>
        /// Only the card-removed result is handled. It moves the worker into local mode and clears
        /// any pending screen, and every other result is ignored; derived commands override this to
        /// add more.
        /// </summary>
        public virtual void ProcessLocalMode(LocalMode msg)
        {
            // Removing Card
            if (msg.Result == (int)Common.Enum.LocalResultCardResult.MODE_CARD_REMOVED)
            {

                this.Worker.State = TerminalState.LocalMode;
                this.Worker.CardRemoveToScreen = "Init";

                return;
            }
        }

        /// <summary>
        /// Does the same as ProcessLocalMode but as its own virtual method, so loyalty flows can be
        /// overridden on their own.
        /// </summary>
        public virtual void ProcessLoyaltyLocalMode(LocalMode msg)
        {
            // Removing Card
            if (msg.Result == (int)Common.Enum.LocalResultCardResult.MODE_CARD_REMOVED)
            {

                this.Worker.State = TerminalState.LocalMode;
                this.Worker.CardRemoveToScreen = "Init";

                return;
            }
        }

        /// <summary>
        /// A null message means "show the menu", which is also how Cancel redisplays it. Message
        /// types other than the two handled below are ignored.
        /// </summary>
        public virtual void Process(AgentResponse message)
        {
            //Show enabled features for menu screen
            if (message == null)
            {
                this.ShowEnabledFeatures();
                return;
            }

            switch (message.Type)
            {
                //Json message
                case MessageType.Dfs13:

                    DeviceAttribute msg = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    this.ProcessJson(msg);
                    return;

                case MessageType.Dfs13LocalMode:
                    this.ProcessLocalMode(message.Dfs13LocalMode);
                    return;



            }
        }

        /// <summary>
        /// The amount is parsed and stored as "AmountPaid" before the request goes out, so a
        /// non-numeric amount throws FormatException and nothing is sent.
        /// </summary>
        public virtual void StartLoyaltyPayment(string amount)
        {
            Worker.SetSessionObject("AmountPaid", int.Parse(amount));
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs() { TerminalId = Worker.TerminalId, Object = Util.GenerateCardPayment(Worker.TerminalId, OnePayAtTable.Instance.EcrId, amount, "62") });
        }

        /// <summary>
        /// Builds a card-information request and sends it through the worker; nothing here waits
        /// for or reads the reply.
        /// </summary>
        public virtual void GetCardInfo()
        {
            var cardInfo = new CardInfoMsg()
            {
                CI = new CardInfoMessageDefinition()
                {
                    alltags = "?",
                    Ver = "1.01"
                }
            };

            this.Worker.SendJson(cardInfo);
        }

        /// <summary>
        /// The incoming message is ignored and the menu is shown again; with exactly one enabled
        /// feature this re-runs that feature's command.
        /// </summary>
        public virtual void Cancel(AgentResponse message)
        {
            this.Process(null);
        }

        #region Private Methods

        /// <summary>
        /// Only replies that carry at least one T2Ra result reach the selection handler; any other
        /// JSON is dropped.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                this.ExecuteSelectedCommand(msg);
                return;
            }
        }

        /// <summary>
        /// Only the first result is examined, and only when its Id is 1. Action 998 matches the
        /// menu that ShowEnabledFeatures sends, and the choice is executed. A value of "0" or one
        /// beyond the array length throws IndexOutOfRangeException, and a non-numeric value throws
        /// FormatException.
        /// </summary>
        private void ExecuteSelectedCommand(DeviceAttribute message)
        {
            var resultItem = message.Da.T2Ra.Results.First();

            if (message.Da.Type == 999 && message.Da.Action == 998 && resultItem.Id == 1)
            {
                // The device reports the chosen option as a 1-based position, so option "2" maps
                // to EnabledFeatures[1]. The options shown to the user are listed in
                // EnabledFeatures order for that reason.
                var commandName = this.EnabledFeatures[int.Parse(resultItem.Value) - 1];
                this.Worker.ExecuteCommand(commandName, null);
                return;
            }

            // Action 999 uses the same 1-based mapping but navigates to the command instead of
            // executing it.
            if (message.Da.Type == 999 && message.Da.Action == 999 && resultItem.Id == 1)
            {
                var commandName = this.EnabledFeatures[int.Parse(resultItem.Value) - 1];
                this.Worker.NavigateToCommand(commandName, null);
                return;
            }
        }

        /// <summary>
        /// With no enabled features nothing is sent and the state is left unchanged. With exactly
        /// one, that command runs straight away without a menu; otherwise the full option list is
        /// sent.
        /// </summary>
        private void ShowEnabledFeatures()
        {
            if (this.EnabledFeatures.Length == 0)
            {
                return;
            }

            //Single then execute the command
            if (this.EnabledFeatures.Length == 1)
            {
                // The feature name is matched to a script key ignoring case, so "pay" and "Pay"
                // select the same command.
                var command = this.Script.Commands.Where(x => x.Key.Equals(this.EnabledFeatures[0], StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                this.Worker.ExecuteCommand(command.Key, null);
                this.Worker.State = TerminalState.AgentProcessing;
                return;
            }

            // Type 999 with Action 998 is the pair that ExecuteSelectedCommand waits for when the
            // user answers this menu.
            var data = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 1,
                                Time = 0,
                                Numbering = 1,
                                Mode = 6,
                                Target = 1,
                                Title = GetTranslatedMessage(this.Script.Commands[Name].Settings.Messages),
                                Options = this.EnabledFeatures.SelectMany(featureName => this.Script.Commands.Where(x => featureName.Equals(x.Key, StringComparison.InvariantCultureIgnoreCase))).Select(x => GetTranslatedMessage(x.Value.Settings.Messages)).ToArray(),
                            }
                        }
                    }
                }
            };

            // The state is set before sending so that a reply arriving quickly sees
            // AgentProcessing.
            this.Worker.State = TerminalState.AgentProcessing;
            this.Worker.SendJson(data);
        }

        /// <summary>
        /// All Show methods send the same Type 998 / Action 3 display query and differ only in the
        /// message Id, with 30 in Time; each puts the worker into Display state first.
        /// </summary>
        public void ShowNoChecksFound()
        {
            var message = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 68,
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

            this.Worker.State = TerminalState.Display;
            this.Worker.SendJson(message);
        }

        public void ShowInvalidCurrency()
        {
            var message = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 74,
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

            this.Worker.State = TerminalState.Display;
            this.Worker.SendJson(message);
        }

        /// <summary>
        /// Uses the same display layout as the other Show methods, but the caller picks which
        /// message Id to show.
        /// </summary>
        public void ShowPaymentStatus(int id)
        {
            var message = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = id,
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

            this.Worker.State = TerminalState.Display;
            this.Worker.SendJson(message);
        }

        public void ShowConnectionError()
        {
            var message = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 70,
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

            this.Worker.State = TerminalState.Display;
            this.Worker.SendJson(message);
        }

        public void ShowTryAgainError()
        {
            var message = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 24,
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

            this.Worker.State = TerminalState.Display;
            this.Worker.SendJson(message);
        }

        public void ShowCheckLockedError()
        {
            var message = new DeviceAttribute()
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
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 71,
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

            this.Worker.State = TerminalState.Display;
            this.Worker.SendJson(message);
        }

        /// <summary>
        /// A null or empty array sends nothing. Each line becomes a left-aligned text row: "€" is
        /// replaced by "EUR", one other character is removed, and both ends are trimmed. Example: "
        /// Total €12.50  " prints as "Total EUR12.50".
        /// </summary>
        public void Print(string[] receiptLines)
        {
            if (receiptLines != null && receiptLines.Any())
            {
                Rows[] rows = new Rows[receiptLines.Length];
                int i = 0;
                foreach (string line in receiptLines)
                {
                    rows[i++] = new Rows()
                    {
                        Type = "txt",
                        data = line.Replace("€", "EUR").Replace("�", "").TrimEnd().TrimStart(),
                        Align = "left"
                    };
                }

                var printMsg = new PrintMsg()
                {
                    PM = new PrintMessageDefinition
                    {
                        Ver = "1.0",
                        Rows = rows
                    }
                };
                this.Worker.SendJson(printMsg);
            }
        }

        /// <summary>
        /// Runs the transfer on a thread-pool task; because the method is async void, the caller
        /// goes on without waiting and cannot observe its completion.
        /// </summary>
        public async void QueueTransferCardData(string cardNo, string ExpDate)
        {
            await
            Task.Run(() =>
            {

                TransferCardData(cardNo, ExpDate);
            });
        }

        /// <summary>
        /// The card number and expiry are joined with '=' into one field, e.g. "A" and "B" give
        /// "A=B", and sent with code "50".
        /// </summary>
        private async void TransferCardData(string cardNo, string ExpDate)
        {
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs() { TerminalId = Worker.TerminalId, Object = Util.TransferCardData(Worker.TerminalId, OnePayAtTable.Instance.EcrId, cardNo + '=' + ExpDate, "50") });
        }

        /// <summary>
        /// The checks run in this order: currency mismatch, then zero amount due, then the payment
        /// starts. Both rejections call UnLockCheck before showing their message, so the check is
        /// released at the POS.
        /// </summary>
        public virtual void ProcessCheck(CheckInfo checkInfo)
        {
            // A null or zero currency code on the check skips the comparison. Codes are compared
            // as integers, so "0978" equals "978"; a non-numeric code throws FormatException.
            if (checkInfo.CurrencyCode != null && Convert.ToInt32(checkInfo.CurrencyCode) != 0 && Convert.ToInt32(checkInfo.CurrencyCode) != Convert.ToInt32(this.Worker.CurrencyCode))
            {
                this.UnLockCheck(checkInfo);
                this.ShowInvalidCurrency();
                this.Worker.LogCommandActivity("BaseCommand", "ProcessCheck", "ProcessCheck", "PayTable.CurrencyMismatch " +
                                                                                              "\n TID.CurrencyCode=" + this.Worker.CurrencyCode + "ECR.CurrencyCode=" + checkInfo.CurrencyCode);
                return;
            }
            // Zero due is treated as nothing to pay and shows the no-checks screen instead of
            // starting a payment.
            if (Convert.ToDecimal(checkInfo.PaymentDue) == 0)
            {
                this.UnLockCheck(checkInfo);
                this.ShowNoChecksFound();
                return;
            }

            // The payment command reads the check from the session, and the earlier LoyaltyCheck
            // value is cleared so it does not carry over into this check.
            this.Worker.SetSessionObject("SelectedCheck", checkInfo);
            this.Worker.SetSessionObject("LoyaltyCheck", null);
            // The step and state are set before ExecuteCommand, so a payment command that the menu
            // starts at once finds them. With loyalty on, the card is entered first; otherwise the
            // flow goes straight to PIN.
            this.Worker.PaymentSteps = this.IsLoyaltyEnabled ? PaymentSteps.EnterCard : PaymentSteps.EnterPIN;
            this.Worker.TransactionStates = TransactionStates.Ready;

            // The comparison is exact and case-sensitive: only "Refund" runs PaymentNegative, and
            // any other value, including null, runs Payment.
            if (checkInfo.TransactionType == "Refund")
            { this.Worker.ExecuteCommand("PaymentNegative", null); }
            else
            { this.Worker.ExecuteCommand("Payment", null); }
        }

        /// <summary>
        /// The dictionary must hold both "TextId" and "Title" keys. A blank TextId, or one with no
        /// message for the worker's language, falls back to Title; otherwise the translated value
        /// is used.
        /// </summary>
        public string GetTranslatedMessage(IDictionary<string, string> messages)
        {
            if (messages["TextId"] != null && messages["TextId"].Trim() != "")
            {
                var message = OnePayAtTable.Instance.GetLanguageMessageObject(messages["TextId"], this.Worker.LangCode);
                if (message == null)
                {
                    return messages["Title"];
                }

                return message.Value;
            }

            return messages["Title"];
        }

        /// <summary>
        /// Uses the same fallback as GetTranslatedMessage for menu options, with Name taking the
        /// place of Title.
        /// </summary>
        public string GetTranslatedOption(OptionItem option)
        {
            if (option.TextId != null && option.TextId.Trim() != "")
            {
                var message = OnePayAtTable.Instance.GetLanguageMessageObject(option.TextId, this.Worker.LangCode);
                if (message == null)
                {
                    return option.Name;
                }

                return message.Value;
            }

            return option.Name;
        }

        /// <summary>
        /// Fails with no cashier in the session. In a FreeSale session it returns true without
        /// contacting the POS; otherwise it needs a non-empty sales point, and the POS client's
        /// answer becomes the result.
        /// </summary>
        public bool LockCheck(CheckInfo check)
        {
            var cashierId = this.Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return false;
            }

            if (this.Worker.GetSessionObject<bool>("FreeSale"))
            {
                return true;
            }

            var salesPoint = this.Worker.SalesPoint.ToString();
            if (string.IsNullOrEmpty(salesPoint))
            {
                return false;
            }

            return this.Worker.PosClient.LockCheck(cashierId, salesPoint, this.Worker.TerminalId, check.Id);
        }

        /// <summary>
        /// Has the same cashier and sales-point checks as LockCheck but no FreeSale shortcut, so a
        /// free-sale session still sends an unlock request to the POS client.
        /// </summary>
        public bool UnLockCheck(CheckInfo check)
        {
            var cashierId = this.Worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return false;
            }

            var salesPoint = this.Worker.SalesPoint.ToString();
            if (string.IsNullOrEmpty(salesPoint))
            {
                return false;
            }

            return this.Worker.PosClient.UnlockCheck(cashierId, salesPoint, this.Worker.TerminalId, check.Id);
        }
        #endregion
    }

    /// <summary>
    /// Adds nothing to the base class; its menu and replies come from the features configured under
    /// the name it is built with.
    /// </summary>
    internal class AdminMenuCommand : BaseCommand
    {
        public AdminMenuCommand(string name, string step, ITerminalWorker worker, RenbeDor.Models.Script script) : base(name, step, worker, script)
        {
        }
    }

}
