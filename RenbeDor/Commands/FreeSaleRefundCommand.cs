/*
 * Runs a refund that has no POS check behind it. The cashier logs in, types an amount, and a
 * one-off check of type Refund is handed to the RefundPayment command. Each entry first tries to
 * log the current cashier out and clears the FreeSale flag. Login is then skipped only when
 * auto-login is on and a remembered id is stored. Terminal replies reach Process as messages and
 * are split between the query-result handler and the card-read handler, and state is shared with
 * other commands only through worker session objects.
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
    internal class FreeSaleRefundCommand : BaseCommand
    {
        public FreeSaleRefundCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        { }

        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                // Logout runs only when SelectedCheck is null and both ids are present. A check
                // left in SelectedCheck, for example by an earlier free sale, keeps the cashier
                // logged in.
                DisconnectCashier();
                // FreeSale is cleared whatever the logout result, so FreeSaleCommand will not
                // reuse the cashier until IniFreeSaleRefund sets the flag again.
                Worker.SetSessionObject("FreeSale", false);
                var autoLogin = Worker.GetSessionObject<string>("AutoLogin");
                // Auto-login needs an AutoLogin mode other than NONE and a non-empty remembered
                // id. The id becomes CashierId without a new POS login, so SessionId keeps
                // whatever value is left after the logout attempt.
                if (Worker.AutoLogin != AutoLoginType.NONE && autoLogin != null && !autoLogin.Equals(""))
                {
                    Worker.SetSessionObject("CashierId", autoLogin);
                    ShowEnterAmount();
                }
                else
                {
                    // LoginType 1 means a card swipe; every other value means typed entry.
                    if (OnePayAtTable.Instance.GetSettingsObject<int>("LoginType") == 1)
                    {
                        //Cashier loggin by card
                        GetCardInfo();
                    }
                    else
                    {
                        //Cashier loggin manual
                        ShowEnterCashierIdInputScreen();
                    }
                }
            }
            else
            {
                switch (message.Type)
                {
                    case MessageType.DeviceAttribute:
                        // The reply is tried as both shapes. Da present sends it to the query
                        // handler and CI present sends it to the card handler, and both can fire
                        // for one reply.
                        var deviceAttributeMsg = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);

                        if (deviceAttributeMsg.Da != null)
                        {
                            ProcessJson(deviceAttributeMsg);
                        }

                        var cardInfoMsg = Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);

                        if (cardInfoMsg.CI != null)
                        {
                            ProcessJson(cardInfoMsg);
                            return;
                        }

                        break;
                    case MessageType.LocalMode:
                        // Local-mode results fall through to the inherited BaseCommand handling,
                        // because this class does not override it.
                        ProcessLocalMode(message.Dfs13LocalMode);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads only the first result of a type 998 / action 3 reply, and an empty result list is
        /// ignored. Shutdown, or any unmatched type, action or id, ends the session with
        /// AdminFinish.
        /// </summary>
        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ResultItem result = msg.Da.T2Ra.Results.First();
                if (msg.Da.Type == 998 && msg.Da.Action == 3 && result.Id == (int)QueryCommands.SHUTDOWNAPP)
                {
                    Worker.AdminFinish();
                }
                else if (msg.Da.Type == 998 && msg.Da.Action == 3 && result.Id == (int)QueryCommands.CASHIERID)
                {
                    string operatorId = result.Value;

                    //Clerk login
                    LoginResponse loginResponse = Worker.PosClient.Login(operatorId, Worker.TerminalId);

                    long resultOperatorId;
                    // The POS must answer "00" and the typed id must parse as Int64. The stored id
                    // is the reparsed form, so "0007" becomes "7", while the login call itself
                    // used the raw text. Any failure sends the cashier back to the login prompt.
                    if (loginResponse != null && loginResponse.RespCode.Equals("00")
                        && Int64.TryParse(operatorId, out resultOperatorId))
                    {
                        operatorId = Convert.ToString(resultOperatorId);
                        Worker.SetSessionObject("CashierId", operatorId);
                        if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject("AutoLogin", operatorId);
                        }
                        // A blank or whitespace session id is stored as null, so DisconnectCashier
                        // will not try to log out with it.
                        Worker.SetSessionObject("SessionId", (loginResponse.SessionId != null && loginResponse.SessionId.Trim() != "") ? loginResponse.SessionId : null);
                        ShowEnterAmount();
                    }
                    else
                    {
                        if (OnePayAtTable.Instance.GetSettingsObject<int>("LoginType") == 1)
                        {
                            //Cashier loggin by card
                            GetCardInfo();
                        }
                        else
                        {
                            //Cashier loggin manual
                            ShowEnterCashierIdInputScreen();
                        }
                    }
                }
                else if (msg.Da.Type == 998 && msg.Da.Action == 3 && result.Id == (int)QueryCommands.AMOUNT)
                {
                    string amount = result.Value;
                    // A blank amount brings the amount prompt back.
                    if (!String.IsNullOrEmpty(amount))
                    {
                        IniFreeSaleRefund(amount);
                    }
                    else
                    {
                        ShowEnterAmount();
                    }
                }
                else
                {
                    Worker.AdminFinish();
                }
            }
        }

        /// <summary>
        /// Card login needs a 15-character track2 of the form ";ACE" + ten characters + "?". For
        /// ";ACE0000000042?" the login is sent "0000000042" and "42" is stored.
        /// </summary>
        private void ProcessJson(CardInfoMsg msg)
        {
            if (msg.CI != null && msg.CI.track2 != null)
            {
                var track2 = msg.CI.track2;

                // The length test comes first in the || chain, so Substring never runs on a string
                // of the wrong length.
                if (String.IsNullOrEmpty(track2) || track2.Length != 15 ||
                    track2.Substring(0, 4) != ";ACE" || track2.Substring(14, 1) != "?")
                {
                    ShowTryAgainError();
                    return;
                }

                var cashierId = track2.Substring(4, 10);

                //Clerk login
                var loginResponse = Worker.PosClient.Login(cashierId, Worker.TerminalId);

                long resultCashierId;
                if ((loginResponse != null) && loginResponse.RespCode.Equals("00")
                    && Int64.TryParse(cashierId, out resultCashierId))
                {
                    cashierId = Convert.ToString(resultCashierId);
                    Worker.SetSessionObject("CashierId", cashierId);
                    // A card login sets CashierId and SessionId but leaves AutoLogin untouched.
                    Worker.SetSessionObject("SessionId", (loginResponse.SessionId != null && loginResponse.SessionId.Trim() != "") ? loginResponse.SessionId : null);
                    ShowEnterAmount();
                }
                else
                {
                    if (OnePayAtTable.Instance.GetSettingsObject<int>("LoginType") == 1)
                    {
                        //Cashier loggin by card
                        GetCardInfo();
                    }
                    else
                    {
                        //Cashier loggin manual
                        ShowEnterCashierIdInputScreen();
                    }
                }
            }
        }

        /// <summary>
        /// Called at each entry. It logs out at the POS only when no check is selected and a
        /// cashier id and session id are both stored.
        /// </summary>
        private void DisconnectCashier()
        {
            var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            var sessionId = Worker.GetSessionObject<string>("SessionId");
            var cashierId = Worker.GetSessionObject<string>("CashierId");

            if (selectedCheck == null)
            {
                if (cashierId != null && sessionId != null)
                {
                    var disconnectResponse = Worker.PosClient.Disconnect(cashierId, Worker.TerminalId, sessionId);
                    // Session values are cleared only on "00"; on any other code, or no answer, the
                    // cashier stays logged in locally.
                    if (disconnectResponse != null && disconnectResponse.RespCode == "00")
                    {
                        Worker.SetSessionObject("CashierId", null);
                        Worker.SetSessionObject("SessionId", null);
                        Worker.SetSessionObject("FreeSale", false);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the CASHIERID query (Min 1, Max 10) and puts the worker in WaitingForResult first.
        /// </summary>
        private void ShowEnterCashierIdInputScreen()
        {
            var deviceAttributeMsg = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new dynamic[]
                       {
                            new Query()
                            {
                                Id = (int)QueryCommands.CASHIERID,
                                Mode = 1,
                                Target = 1,
                                Max = 10,
                                Min = 1
                            }
                       }
                    }
                }
            };

            Worker.State = TerminalState.WaitingForResult;
            Worker.SendJson(deviceAttributeMsg);
        }

        /// <summary>
        /// Requests a card read, which is answered with a CardInfoMsg handled by
        /// ProcessJson(CardInfoMsg).
        /// </summary>
        public override void GetCardInfo()
        {
            var cardInfoMsg = new CardInfoMsg()
            {
                CI = new CardInfoMessageDefinition()
                {
                    Ver = "1.0",
                    alltags = "?"
                }
            };

            Worker.State = TerminalState.WaitingForResult;
            Worker.SendJson(cardInfoMsg);
        }

        private void ShowEnterAmount()
        {
            // The transaction is EXECUTED while the amount prompt is up, and IniFreeSaleRefund
            // sets it back to NONE.
            Worker.TransactionStates = TransactionStates.EXECUTED;

            var deviceAttributeMsg = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new dynamic[]
                       {
                            new Query()
                            {
                                // Currency exponent and mode come from the shared settings at the
                                // moment the prompt is built.
                                Id = (int)QueryCommands.AMOUNT,
                                Exp = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyExponent"),
                                Currmode = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyMode"),
                                Mode = 1,
                                Target = 1,
                                Max = 8,
                                Min = 1
                            }
                       }
                    }
                }
            };

            Worker.SendJson(deviceAttributeMsg);
        }

        /// <summary>
        /// Builds a one-off Refund check from the typed amount, which is kept as the exact reply
        /// string. The CurrencyMode setting, as text, is used as the currency code.
        /// </summary>
        private void IniFreeSaleRefund(String amount)
        {
            string currencyCode = OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyMode").ToString();
            // The id is the local time formatted to 18 digits, from the year down to
            // ten-thousandths of a second.
            string checkId = DateTime.Now.ToString("yyyyMMddHHmmssffff");

            CheckInfo checkInfo = new CheckInfo()
            {
                Id = checkId,
                PaymentDue = amount,
                CurrencyCode = currencyCode,
                TransactionType = "Refund"
            };

            //Set Session Values
            Worker.SetSessionObject("FreeSale",true);
            // Setting SelectedCheck means a later DisconnectCashier call keeps the cashier logged
            // in, and the FreeSale flag set above lets FreeSaleCommand reuse the cashier.
            Worker.SetSessionObject("SelectedCheck", checkInfo);
            // A free refund counts as a single check, against "3" for a check looked up by id.
            Worker.SetSessionObject("SelectedSalesPointCheckCount", "1");

            Worker.PaymentSteps = PaymentSteps.CARD_READING;
            Worker.TransactionStates = TransactionStates.NONE; 

            // RefundPayment is entered with a null message, after the card-reading step and NONE
            // state are set.
            Worker.ExecuteCommand("RefundPayment", null);
        }
    }
}
