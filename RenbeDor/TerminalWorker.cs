using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RenbeDor.Commands;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;

namespace RenbeDor
{
    /// <summary>
    /// Runs the command flow of one terminal: builds each command of the script by its Type (the
    /// class name in RenbeDor.Commands), keeps the current one and hands it every message of its
    /// terminal. It holds the terminal's session, its POS client and the command history.
    /// </summary>
    public class TerminalWorker : ITerminalWorker
    {
        private readonly object _lock = new object();
        private readonly ILoggingService _logging;
        private readonly Script _script;
        private readonly ConcurrentDictionary<string, object> _session = new ConcurrentDictionary<string, object>();
        private readonly Stack<Tuple<string, AgentResponse>> _history = new Stack<Tuple<string, AgentResponse>>();
        private BaseCommand _current;

        /// <summary>
        /// With no script the worker logs it and stays idle. Otherwise it makes its POS client from
        /// script.Driver and shows the idle screen (the Init command).
        /// </summary>
        public TerminalWorker(string terminalId, string currCode, string langCode, Script script, ILoggingService loggingService)
        {
            TerminalId = terminalId;
            CurrencyCode = currCode;
            LangCode = langCode;
            _script = script;
            _logging = loggingService;
            Enabled = true;
            CardRemoveToScreen = Constants.Init;
            SalesPoint = OnePayAtTable.Instance.GetSettingsObject<int>("SalesPoint");
            if (script == null)
            {
                _logging.Info("TerminalWorker " + terminalId + ": no script loaded");
                return;
            }
            IDictionary<string, string> settings = script.Driver.Settings;
            PosClient = script.Driver.Type == PosDriverType.OpiInterface
                ? (IPosClient)new OpiClient(settings["Url"], loggingService)
                : new MobileManagerClient(settings["Server"], int.Parse(settings["Port"]), loggingService);
            ExecuteCommand(Constants.Init);
        }

        public string TerminalId { get; }
        public string CurrencyCode { get; set; }
        public string LangCode { get; }
        public bool Enabled { get; set; }
        public TerminalState State { get; set; }
        public string CardRemoveToScreen { get; set; }
        public PaymentSteps PaymentSteps { get; set; }
        public TransactionStates TransactionStates { get; set; }
        public int SalesPoint { get; set; }
        public IPosClient PosClient { get; }
        public string LastExecutedCommand { get; private set; }
        public TerminalConnectionStatus TerminalConnectionStatus { get; private set; }
        public IDictionary<string, object> SessionObjects => _session;
        public AutoLoginType AutoLogin => (AutoLoginType)OnePayAtTable.Instance.GetSettingsObject<int>("AutoLogin");

        public void SetSessionObject(string key, object value)
        {
            _session[key] = value;
        }

        /// <summary>
        /// default(T) for a missing key, a null value or a value of another type.
        /// </summary>
        public T GetSessionObject<T>(string key)
        {
            return _session.TryGetValue(key, out object value) && value is T typed ? typed : default(T);
        }

        /// <summary>
        /// The command whose script key, Name or Step is the given name.
        /// </summary>
        public ScriptCommand GetCommandConfig(string commandName)
        {
            string key = FindKey(commandName);
            return key == null ? null : _script.Commands[key];
        }

        public void ExecuteCommand(string commandName, AgentResponse message = null)
        {
            lock (_lock)
            {
                string key = FindKey(commandName);
                if (key == null)
                {
                    _logging.Info("TerminalWorker " + TerminalId + ": no command " + commandName);
                    return;
                }
                ScriptCommand config = _script.Commands[key];
                Type type = typeof(BaseCommand).Assembly.GetType("RenbeDor.Commands." + config.Type, true);
                _current = (BaseCommand)Activator.CreateInstance(type, key, config.Step, this, _script);
                LastExecutedCommand = key;
                _current.Process(message);
            }
        }

        /// <summary>
        /// Like ExecuteCommand, after putting the current command on the history.
        /// </summary>
        public void NavigateToCommand(string commandName, AgentResponse message = null)
        {
            lock (_lock)
            {
                if (LastExecutedCommand != null)
                {
                    AddPreviousCommand(LastExecutedCommand, null);
                }
                ExecuteCommand(commandName, message);
            }
        }

        public Tuple<string, AgentResponse> GetPreviousCommand()
        {
            lock (_lock)
            {
                return _history.Count > 0 ? _history.Pop() : null;
            }
        }

        public void AddPreviousCommand(string commandName, AgentResponse message)
        {
            lock (_lock)
            {
                _history.Push(Tuple.Create(commandName, message));
            }
        }

        public void RemovePreviousCommand(string commandName, int commandStep, AgentResponse message)
        {
            lock (_lock)
            {
                var kept = _history.Where(x => x.Item1 != commandName).Reverse().ToList();
                _history.Clear();
                kept.ForEach(_history.Push);
            }
        }

        /// <summary>
        /// Ends the cashier session and shows the idle screen again. The Init command unlocks the
        /// selected check, which is then dropped; the cashier and remembered login stay.
        /// </summary>
        public void AdminFinish()
        {
            lock (_lock)
            {
                _history.Clear();
                PaymentSteps = default(PaymentSteps);
                TransactionStates = default(TransactionStates);
                CardRemoveToScreen = Constants.Init;
                ExecuteCommand(Constants.Init);
                SetSessionObject(Constants.SelectedCheck, null);
            }
        }

        public void LogCommandActivity(string source, string functionName, string messageType, string logMessage)
        {
            _logging.Debug(TerminalId + " " + source + "." + functionName + " [" + messageType + "] " + logMessage);
        }

        public void SendJson(object obj)
        {
            OnePayAtTable.Instance.MessageHandler.SendJsonToCynolia(new OnePaTSendEventArgs { TerminalId = TerminalId, Object = obj });
        }

        public void SendXml(object obj)
        {
            OnePayAtTable.Instance.MessageHandler.SendXmlToCynolia(new OnePaTSendEventArgs { TerminalId = TerminalId, Object = obj });
        }

        /// <summary>
        /// Takes the messages of this terminal (e.TerminalId, else the message header) while
        /// enabled. After a card-removal result the ready message goes to HandleCardRemove; a menu
        /// reply (Da type 999) without results is the Cancel key; all else goes to Process.
        /// </summary>
        public void ReceiveFromCynolia(object sender, AgentEventArgs e)
        {
            try
            {
                var message = Util.DeserializeXml<AgentResponse>(e.Xml.OuterXml);
                if ((e.TerminalId ?? message.MessageHeader?.TerminalId) != TerminalId)
                {
                    return;
                }
                TerminalConnectionStatus = TerminalConnectionStatus.Connected;
                lock (_lock)
                {
                    if (!Enabled || _current == null)
                    {
                        return;
                    }
                    if (message.Type == MessageType.TerminalReady && State == TerminalState.ListScreenLocalModeReject)
                    {
                        _current.HandleCardRemove(message);
                    }
                    else if (message.Type == MessageType.Json && IsEmptyMenuReply(message))
                    {
                        _current.Cancel(message);
                    }
                    else
                    {
                        _current.Process(message);
                    }
                }
            }
            catch (Exception ex)
            {
                _logging.Error("TerminalWorker " + TerminalId + ".ReceiveFromCynolia", ex);
            }
        }

        public void Dispose()
        {
            OnePayAtTable.Instance.MessageHandler.OnSendToEcr -= ReceiveFromCynolia;
        }

        private static bool IsEmptyMenuReply(AgentResponse message)
        {
            var reply = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
            return reply?.Da != null && reply.Da.Type == (int)DaTypes.STC_TYPE_T2RACOMMAND && (reply.Da.T2Ra?.Results == null || !reply.Da.T2Ra.Results.Any());
        }

        private string FindKey(string commandName)
        {
            if (commandName == null || _script == null)
            {
                return null;
            }
            if (_script.Commands.ContainsKey(commandName))
            {
                return commandName;
            }
            return _script.Commands.FirstOrDefault(x => x.Value.Name == commandName || x.Value.Step == commandName).Key;
        }
    }
}
