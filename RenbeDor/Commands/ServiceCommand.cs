/*
 * Handles cashier sign-in on the terminal. On entry it first disconnects a cashier session that
 * has no check selected. It then reuses a remembered cashier, asks for a card read when the
 * LoginType setting is 1, or shows a keypad prompt for the cashier id. The answer comes back as
 * JSON holding either a keyed reply or card data, and either one is sent to the POS Login call. On
 * a "00" response the cashier id and session id go into the worker's session objects and
 * CashierMenu runs; a failed login repeats the same prompt.
 */
using System;
using System.Linq;
using RenbeDor.Models;
using RenbeDor.Interfaces;
using RenbeDor.Models.PayAtTable;
using RenbeDor.Common;
using RenbeDor.Models.Messages;

namespace RenbeDor.Commands
{
    internal class ServiceCommand : BaseCommand
    {
        public ServiceCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        { }
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                DisconnectCashier();
                string cashier = this.Worker.GetSessionObject<string>("AutoLogin");
                // Auto-login needs both a mode other than PROMPT_NEVER and a non-empty remembered
                // cashier. The remembered id is copied to CashierId without a new Login call.
                if (this.Worker.AutoLogin != Common.Enum.AutoLoginType.PROMPT_NEVER
                    && cashier != null && cashier != "")
                {
                    this.Worker.SetSessionObject("CashierId", cashier);
                    Worker.ExecuteCommand("CashierMenu");
                }
                else
                {
                    // LoginType 1 selects card login; any other value falls back to the keypad
                    // prompt.
                    if (OnePayAtTable.Instance.GetSettingsObject<int>("LoginType") == 1)
                    {
                        GetCardInfo();
                        return;
                    }
                    ShowEnterCashierIdInputScreen();
                }
                return;
            }

            switch (message.Type)
            {
                case MessageType.Xml:
                    DeviceAttribute jsonReceived = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    // The same payload is parsed twice, once for each message shape. Each shape is
                    // handled only if its root field is present, so one message can reach both
                    // handlers.
                    if (jsonReceived.Da != null)
                    {
                        this.ProcessJson(jsonReceived);
                    }
                    CardInfoMsg cardInfo = Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                    if (cardInfo.CI != null)
                    {
                        this.ProcessJson(cardInfo);
                    }
                    break;
                case MessageType.LocalMode:
                    base.ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }

        public override void Cancel(AgentResponse message)
        {
            // Outside PROMPT_NEVER, cancelling forgets the remembered cashier so the next entry
            // takes the manual path, then navigates to Service. With PROMPT_NEVER it ends admin
            // mode instead.
            if (this.Worker.AutoLogin != Common.Enum.AutoLoginType.PROMPT_NEVER)
            {
                this.Worker.SetSessionObject("AutoLogin", null);
            }
            else if (this.Worker.AutoLogin == Common.Enum.AutoLoginType.PROMPT_NEVER)
            {
                Worker.AdminFinish();
                return;
            }
            Worker.NavigateToCommand("Service");
        }

        public void DisconnectCashier()
        {
            CheckInfo check = this.Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            string sessionId = this.Worker.GetSessionObject<string>("SessionId");
            string cashier = this.Worker.GetSessionObject<string>("CashierId");

            // Disconnect is attempted only when no check is selected and both a cashier and a
            // session id are stored. The stored ids are cleared only on response code "00", so a
            // failed disconnect keeps them.
            if (check == null && cashier != null && sessionId != null)
            {
                var disconnectResponse = Worker.PosClient.Disconnect(cashier, Worker.TerminalId, sessionId);
                if (disconnectResponse != null && disconnectResponse.RespCode == "00")
                {
                    this.Worker.SetSessionObject("CashierId", null);
                    this.Worker.SetSessionObject("SessionId", null);
                }
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da.T2Ra != null
                && msg.Da.T2Ra.Results != null
                && msg.Da.T2Ra.Results.Any())
            {
                var qryResult = msg.Da.T2Ra.Results.First();
                // Type 998 with action 3 matches the prompt built in
                // ShowEnterCashierIdInputScreen; only the first result is examined.
                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    if (qryResult.Id == (int)Common.Enum.QueryCommands.SHUTDOWNAPP)
                    {
                        Worker.AdminFinish();
                        return;
                    }
                    if (qryResult.Id == (int)Common.Enum.QueryCommands.CASHIERID)
                    {
                        #region logIn
                        string cashier = qryResult.Value;
                        LoginResponse loginResponse = Worker.PosClient.Login(cashier, Worker.TerminalId);
                        // Login receives the raw entry, but it is accepted only on reply "00" and
                        // when the entry parses as a long. The parsed number is what gets stored,
                        // so "0042" is stored as "42".
                        long resultCashierId = 0;
                        if (loginResponse != null && loginResponse.RespCode.Equals("00") && long.TryParse(cashier, out resultCashierId))
                        {
                            cashier = Convert.ToString(resultCashierId);
                            this.Worker.SetSessionObject("CashierId", cashier);
                            // Only REMEMBER_ME keeps the id for auto-login on the next entry to
                            // this command.
                            if (this.Worker.AutoLogin == Common.Enum.AutoLoginType.REMEMBER_ME)
                            {
                                this.Worker.SetSessionObject("AutoLogin", cashier);
                            }
                            // A blank or whitespace session id is stored as null, which later
                            // keeps DisconnectCashier from running.
                            this.Worker.SetSessionObject("SessionId", ((loginResponse.SessionId != null) && (loginResponse.SessionId.Trim() != "")) ? loginResponse.SessionId : null);
                            Worker.ExecuteCommand("CashierMenu");
                        }
                        else
                        {
                            if (OnePayAtTable.Instance.GetSettingsObject<int>("LoginType") == 1)
                            {
                                GetCardInfo();
                                return;
                            }
                            ShowEnterCashierIdInputScreen();
                        }
                        #endregion
                    }
                }

            }
        }

        private void ProcessJson(CardInfoMsg msg)
        {
            #region login with card
            if (msg.CI != null && msg.CI.track2 != null)
            {
                string cashier = msg.CI.track2;
                // Track 2 must be exactly 15 characters, start with ";ACE" and end with "?".
                // Anything else shows the retry error and sends no login.
                if (string.IsNullOrEmpty(cashier) || cashier.Length != 15 || cashier.Substring(0, 4) != ";ACE" || cashier.Substring(14, 1) != "?")
                {
                    ShowTryAgainError();
                    return;
                }
                // Keeps the ten characters between the prefix and the end mark: ";ACE0000001234?"
                // gives "0000001234", which is stored as "1234" after a successful login.
                cashier = cashier.Substring(4, 10);
                LoginResponse loginResponse = Worker.PosClient.Login(cashier, Worker.TerminalId);
                long resultCashierId = 0;
                // Unlike the keyed path, a card login does not save the id for auto-login.
                if (loginResponse != null && loginResponse.RespCode.Equals("00") && long.TryParse(cashier, out resultCashierId))
                {
                    cashier = Convert.ToString(resultCashierId);
                    this.Worker.SetSessionObject("CashierId", cashier);
                    this.Worker.SetSessionObject("SessionId", ((loginResponse.SessionId != null) && (loginResponse.SessionId.Trim() != "")) ? loginResponse.SessionId : null);
                    Worker.ExecuteCommand("CashierMenu");
                }
                else
                {
                    if (OnePayAtTable.Instance.GetSettingsObject<int>("LoginType") == 1)
                    {
                        GetCardInfo();
                        return;
                    }
                    ShowEnterCashierIdInputScreen();
                }
            }
            #endregion
        }
        private void ShowEnterCashierIdInputScreen()
        {
            // Asks for the cashier id using type 998 and action 3, the pair that
            // ProcessJson(DeviceAttribute) checks for on the reply.
            DeviceAttribute deviceAttributeMsg = new DeviceAttribute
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
                        Query = new object[]{new Query{Id = (int)Common.Enum.QueryCommands.CASHIERID, Max = 10, Min = 1, Target = 1, Mode=1} }
                    }
                }
            };
            Worker.State = TerminalState.SendingKeyCommandToCashier;
            Worker.SendJson(deviceAttributeMsg);
        }

        private void GetCardInfo()
        {
            // Requests card data with alltags "?". The reply is parsed as a CardInfoMsg and
            // handled by ProcessJson(CardInfoMsg).
            CardInfoMsg msg = new CardInfoMsg { CI = new CardInfoMessageDefinition { Ver = "1.0", alltags = "?" } };
            Worker.State = TerminalState.SendingKeyCommandToCashier;
            Worker.SendJson(msg);
        }
    }
}
