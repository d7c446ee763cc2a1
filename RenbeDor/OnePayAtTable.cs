/*
 * Keeps one process-wide pay-at-table coordinator that loads settings, the active script list and
 * language texts, and tracks one worker per terminal id. Terminals are added and removed through
 * events raised by the message handler. Setup replaces a worker that is not connected. Removal
 * saves the worker's last paid check to the database and unlocks any selected check before
 * disposing it. Settings live in a concurrent dictionary filled from payattable.ini values with
 * defaults, and changes to existing keys are written back to that file.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using RenbeDor.Interfaces;
using ValnoLio.Miscellaneous;
using RenbeDor.PropertyHandler;
using RenbeDor.Models;
using CyreNor;
using RenbeDor.Models.PayAtTable;
using ValnoLio.Log;
using System;
using System.Linq;

namespace RenbeDor
{
    public class OnePayAtTable : IOnePayAtTable
    {
        public delegate TValue GetNewValue<TValue>(TValue previousValue);

        private IList<Script> _scripts;

        /// <summary>
        /// Workers keyed by terminal id; TryAdd in SetupTerminal keeps at most one per id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ITerminalWorker> _workers;
        private readonly LanguageMessages _languageMessages;
        private readonly IOnePayAtTableMessageHandler _messageHandler;
        private readonly IScriptManager _scriptManager;
        private readonly CancellationTokenSource _taskToken;
        private readonly ILoggingService _loggingService;

        private ConcurrentDictionary<string, object> _settings;
        private PayatTableHandler? _payatTableHandler;

        /// <summary>
        /// The static field of this nested class builds the single instance, and the private
        /// constructor keeps other code from creating more.
        /// </summary>
        private class Nested
        {
            internal static readonly OnePayAtTable instance = new OnePayAtTable();
        }

        public static OnePayAtTable Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        public IOnePayAtTableMessageHandler MessageHandler { get { return _messageHandler; } }

        private string? _directoryDelimiter { get; set; }

        string EXE = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// FilePath is handed to the logging service here, so it has to be set before the instance
        /// is first built.
        /// </summary>
        private OnePayAtTable()
        {
            _scriptManager = new ScriptManager();

            _loggingService = new LoggingService(FilePath, LogLevel.Info, true);

            _messageHandler = new OnePayAtTableMessageHandler();
            _messageHandler.OnAddTerminal += AddTerminal;
            _messageHandler.OnRemoveTerminal += RemoveTerminal;
            _payatTableHandler = new PayatTableHandler(_loggingService);
            _workers = new ConcurrentDictionary<string, ITerminalWorker>();
            _settings = new ConcurrentDictionary<string, object>();
            _taskToken = new CancellationTokenSource();

            // LoadSettings must run first, because GetSettingsObjectByScriptName reads ScriptName
            // and the script file keys that it fills.
            LoadSettings();
            LoadScripts(GetSettingsObjectByScriptName());

            if (Misc.IsRunningLinux())
            {
                _directoryDelimiter = "/";
            }
            else
            {
                _directoryDelimiter = @"\";
            }

            // Needs _directoryDelimiter, set just above, to build the path to Language.xml.
            _languageMessages = GetTextTranslation();

            // If the database cannot be created, the failure is only logged at Debug level and
            // construction carries on.
            try
            {
                PayTableDatabaseProvider.CreateDataBase(GetSettingsObject<string>("DatabaseFilename"), 1);
            }
            catch (Exception e)
            {
                _loggingService.Debug("OnePayAtTable.CreateDataBase" + e.Message);
            }
        }

        public static string? FilePath { get; set; }

        /// <summary>
        /// Reads Language.xml from the assembly's folder; a missing or malformed file throws out of
        /// the constructor.
        /// </summary>
        private LanguageMessages GetTextTranslation()
        {
            LanguageMessages languageMessages = null;
            XmlSerializer serializer = new XmlSerializer(typeof(LanguageMessages));
            using (StreamReader reader = new StreamReader(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + _directoryDelimiter + "Language.xml"))
            {
                languageMessages = (LanguageMessages)serializer.Deserialize(reader);
                reader.Close();
            }
            serializer = null;
            return languageMessages;
        }

        private void RemoveTerminal(object sender, AgentEventArgs e)
        {
            RemoveTerminal(e.TerminalId);
        }

        private void AddTerminal(object sender, AgentEventArgs e)
        {
            SetupTerminal(e.TerminalId, e.CurrCode, e.LangCode);
        }

        /// <summary>
        /// If a worker exists and is connected, only its currency code changes and its language is
        /// left as it was. Otherwise any existing worker is detached from OnSendToEcr and removed,
        /// and a new worker with the first loaded script is added and subscribed. TryAdd fails when
        /// another thread added the same id in between, and the new worker is then not subscribed.
        /// </summary>
        private void SetupTerminal(string terminalId, string currCode, string langCode)
        {
            if (_workers.ContainsKey(terminalId))
            {
                var terminal = _workers.FirstOrDefault(k => k.Key == terminalId).Value;
                if (terminal != null && terminal.TerminalConnectionStatus == TerminalConnectionStatus.Connected)
                {
                    LoggingService.Info("Terminal setup is done: " + terminalId);
                    // The key was just found, so GetOrAdd returns the stored worker rather than
                    // adding one.
                    var updateTerminal = _workers.GetOrAdd(terminalId, oldValue => null);
                    updateTerminal.CurrencyCode = currCode;
                    return;
                }
                LoggingService.Info("Try to remove Terminal setup: " + terminalId);
                if (_workers.TryGetValue(terminalId, out ITerminalWorker terminalWorker))
                {
                    OnePayAtTable.Instance.MessageHandler.OnSendToEcr -= terminalWorker.ReceiveFromCynolia;
                    // The entry is still there, so this call saves the last paid bill, unlocks
                    // the selected bill and disposes the old worker.
                    RemoveTerminal(terminalId);
                }
            }

            // FirstOrDefault gives null when no scripts were loaded, so the worker then gets no
            // script.
            var worker = new TerminalWorker(terminalId, currCode, langCode, _scripts.FirstOrDefault(), _loggingService);

            if (_workers.TryAdd(terminalId, worker))
            {
                LoggingService.Info("Setup terminal: " + terminalId);
                OnePayAtTable.Instance.MessageHandler.OnSendToEcr += worker.ReceiveFromCynolia;
            }
            else
            {
                LoggingService.Info("Failed to setup terminal: " + terminalId);
            }
        }

        /// <summary>
        /// Only logs when the id is unknown. Before removal, the worker's LastCheckPaid session
        /// object is saved as a row in TERMINAL_LAST_PAIDCHECK and any SelectedCheck is unlocked at
        /// the POS; then the worker is taken out and disposed.
        /// </summary>
        private void RemoveTerminal(string terminalId)
        {
            if (!_workers.ContainsKey(terminalId))
            {
                LoggingService.Debug("Failed to remove terminal Try1: " + terminalId);
                return;
            }

            // The cast expects the stored worker to be a TerminalWorker, since SessionObjects and
            // UnLockCheck need that type.
            var worker = _workers[terminalId] as TerminalWorker;

            if (worker.SessionObjects.ContainsKey("LastCheckPaid") && worker.SessionObjects["LastCheckPaid"] != null)
            {
                var lastPaidCheck = (worker.SessionObjects["LastCheckPaid"]) as CheckInfo;
                if (lastPaidCheck != null)
                {
                    // The values are joined into one comma-separated list of quoted literals in
                    // the same order as the column list; the time stamp is local time formatted as
                    // yyyy-MM-dd HH:mm:ss.
                    PayTableDatabaseProvider.InsertIntoTable("TERMINAL_LAST_PAIDCHECK",
                        "TerminalId,CheckId,SalesPoint,TableNo,ReceiptNo,PaymentDue,CurrencyCode,Text,TransactionType,TimeStamp",
                         QuoteSqlValue(worker.TerminalId) + "," +
                                                           QuoteSqlValue(lastPaidCheck.Id) + "," +
                                                           QuoteSqlValue(lastPaidCheck.SalesPoint) + "," +
                                                           QuoteSqlValue(lastPaidCheck.TableNo.ToString()) + "," +
                                                           QuoteSqlValue(lastPaidCheck.ReceiptNo) + "," +
                                                           QuoteSqlValue(Convert.ToString(lastPaidCheck.PaymentDue)) + "," +
                                                           QuoteSqlValue(lastPaidCheck.CurrencyCode) + "," +
                                                           QuoteSqlValue(Convert.ToString(lastPaidCheck.Text)) + "," +
                                                           QuoteSqlValue(Convert.ToString(lastPaidCheck.TransactionType)) + "," +
                                                           QuoteSqlValue(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                }
            }
            if (worker.SessionObjects.ContainsKey("SelectedCheck") && worker.SessionObjects["SelectedCheck"] != null)
            {
                var selectedCheck = (worker.SessionObjects["SelectedCheck"]) as CheckInfo;
                if (selectedCheck != null)
                {
                    this.UnLockCheck(selectedCheck, worker);
                }
            }

            // TryRemove can still fail if another thread removed the id after the check at the
            // top; nothing is disposed here in that case.
            if (_workers.TryRemove(terminalId, out ITerminalWorker terminalWorker))
            {
                terminalWorker.Dispose();
                LoggingService.Debug("Removed terminal setup: " + terminalId);
            }
            else
            {
                LoggingService.Debug("Failed to remove terminal Try2: " + terminalId);
            }
        }

        /// <summary>
        /// Wraps the text in single quotes and doubles any quote inside it, e.g. O'Brien becomes
        /// 'O''Brien'. Convert.ToString turns null into an empty string, which gives ''.
        /// </summary>
        private static string QuoteSqlValue(object? value)
        {
            return "'" + Convert.ToString(value).Replace("'", "''") + "'";
        }

        private void LoadScripts(string scriptName)
        {
            _scripts = _scriptManager.LoadScripts(scriptName);
        }

        /// <summary>
        /// TryAdd keeps any value already present, so this only fills keys that are missing. Each
        /// value is read from the pay-at-table file, with the default shown used as a fallback.
        /// Loyalty is stored as a bool, where 0 gives false and any other number gives true.
        /// SalesPoint is set to 0 here.
        /// </summary>
        private void LoadSettings()
        {
            _settings.TryAdd("CurrencyMode", _payatTableHandler.GetPayatTableFileEntryValueInt("CurrencyMode", 0));
            _settings.TryAdd("CurrencyExponent", _payatTableHandler.GetPayatTableFileEntryValueInt("CurrencyExponent", 2));
            _settings.TryAdd("IssuerId", _payatTableHandler.GetPayatTableFileEntryValueInt("IssuerId", 201));
            _settings.TryAdd("AutoLogoutCount", _payatTableHandler.GetPayatTableFileEntryValueInt("AutoLogoutCount", 2));
            _settings.TryAdd("LoginType", _payatTableHandler.GetPayatTableFileEntryValueInt("LoginType", 0));
            _settings.TryAdd("Loyalty", Convert.ToBoolean(_payatTableHandler.GetPayatTableFileEntryValueInt("Loyalty", 0)));
            _settings.TryAdd("ScriptName", _payatTableHandler.GetPayatTableFileEntryValueStr("ScriptName", "MobileManager"));
            _settings.TryAdd("ScriptMobileManager", _payatTableHandler.GetPayatTableFileEntryValueStr("ScriptMobileManager", "payattable_default.json"));
            _settings.TryAdd("ScriptOPI", _payatTableHandler.GetPayatTableFileEntryValueStr("ScriptOPI", "payattable_opi.json"));
            _settings.TryAdd("ScriptFreeSale", _payatTableHandler.GetPayatTableFileEntryValueStr("ScriptFreeSale", "FreeSale.json"));
            _settings.TryAdd("AutoLogin", _payatTableHandler.GetPayatTableFileEntryValueInt("AutoLogin", 0));
            _settings.TryAdd("DatabaseFilename", _payatTableHandler.GetPayatTableFileEntryValueStr("DatabaseFilename", "PayTableDatabase.db"));
            _settings.TryAdd("SalesPoint", 0);
            _settings.TryAdd("ChecksOrder", _payatTableHandler.GetPayatTableFileEntryValueInt("ChecksOrder", 0));
        }

        /// <summary>
        /// Starts a background task that logs start-up and reads the script count. Because the
        /// token is passed in, a task that is cancelled before it starts never runs its body.
        /// </summary>
        public void Init()
        {
            Task.Factory.StartNew(() =>
            {
                LoggingService.Info("Main thread start...");

                var scriptsCount = _scripts.Count;

                if (_taskToken.Token.IsCancellationRequested)
                {
                    _taskToken.Token.ThrowIfCancellationRequested();
                }
            }, _taskToken.Token);
        }

        public string EcrId { get { return "OnePayAtTable"; } }

        /// <summary>
        /// The terminal id is not consulted: the answer is true for every terminal once a script
        /// list has been assigned, even an empty one.
        /// </summary>
        public bool IsPayAtTableEnabled(string terminalId) => _scripts != null;

        public ILoggingService LoggingService
        {
            get
            {
                return _loggingService;
            }
        }


        /// <summary>
        /// Builds a new list on each call as a snapshot; ids removed between listing the keys and
        /// looking them up are skipped.
        /// </summary>
        public IList<ITerminalWorker> TerminalWorkers
        {
            get
            {
                var workers = new List<ITerminalWorker>();
                foreach (string terminalId in _workers.Keys)
                {
                    ITerminalWorker worker;
                    if (_workers.TryGetValue(terminalId, out worker))
                    {
                        workers.Add(worker);
                    }
                }
                return workers;
            }
        }

        public IList<string> GetIdleScreenOptions(string terminalId)
        {
            List<string> options = new List<string>();

            if (IsPayAtTableEnabled(terminalId))
            {
                // A terminal no script lists has the first script, as setup gives it; throws if
                // the script has no Init command. Only features set to true are returned.
                options = (_scripts.FirstOrDefault(x => x.Terminals.Any(id => id == terminalId)) ?? _scripts.First()).Commands["Init"].Settings.Features.Where(x => x.Value).Select(x => x.Key).ToList();
            }
            return options;
        }

        /// <summary>
        /// For a known key, the in-memory value is replaced and the first line of payattable.ini
        /// that starts with the key text is rewritten as "key = value", e.g. AutoLogin with 1 gives
        /// "AutoLogin = 1". If no line matches, the file is left as it is. A new key is only added
        /// in memory and is never written to the file.
        /// </summary>
        public void SetSettingsObject(string key, object value)
        {
            if (_settings.ContainsKey(key))
            {
                object oldValue;
                if (_settings.TryGetValue(key, out oldValue))
                {
                    // TryUpdate only succeeds while the stored value is still the one just read,
                    // so a concurrent change made between the two calls is kept.
                    _settings.TryUpdate(key, value, oldValue);
                }

                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + _directoryDelimiter + "payattable.ini";
                List<string> lines = new List<string>(File.ReadAllLines(path));

                int lineToEdit = lines.FindIndex(line => line.StartsWith(key));
                if (lineToEdit != -1)
                {
                    // A null value writes the key and " = " with nothing after it.
                    lines[lineToEdit] = key + " = " + (value != null ? value.ToString() : null);
                    File.WriteAllLines(path, lines);
                }
            }
            else
            {
                _settings.TryAdd(key, value);
            }
        }

        /// <summary>
        /// A missing key gives default(T), e.g. null for string. A stored value of another type
        /// makes the direct cast throw, such as asking for long when an int is stored.
        /// </summary>
        public T GetSettingsObject<T>(string key)
        {
            object result;
            if (_settings.TryGetValue(key, out result))
            {
                return (T)result;
            }
            return default(T);
        }

        /// <summary>
        /// Returns the first entry with the matching id, or null when none matches.
        /// </summary>
        public Language GetLanguageObject(string key)
        {
            return _languageMessages.Language.Where(rec => rec.Id == key).FirstOrDefault();
        }

        /// <summary>
        /// Both the language code and the id must match; returns null otherwise.
        /// </summary>
        public Message GetLanguageMessageObject(string key, string lang)
        {
            return _languageMessages.Message.Where(rec => rec.Language == lang && rec.Id == key).FirstOrDefault();
        }

        /// <summary>
        /// Maps ScriptName to a script file setting, comparing in upper case so any casing works.
        /// OPI and FREESALE pick their own entries and any other name picks the MobileManager
        /// entry; for example, "FreeSale" gives FreeSale.json by default.
        /// </summary>
        private string GetSettingsObjectByScriptName()
        {
            switch (GetSettingsObject<string>("ScriptName").ToUpper())
            {
                case "OPI":
                    return GetSettingsObject<string>("ScriptOPI");
                case "FREESALE":
                    return GetSettingsObject<string>("ScriptFreeSale");
                default:
                    return GetSettingsObject<string>("ScriptMobileManager");
            }
        }

        /// <summary>
        /// Returns false without calling the POS when the worker's session has no cashier id or the
        /// sales point text is empty; otherwise returns the POS client's unlock result.
        /// </summary>
        public bool UnLockCheck(RenbeDor.Models.PayAtTable.CheckInfo check, TerminalWorker worker)
        {
            string cashierId = worker.GetSessionObject<string>("CashierId");
            if (string.IsNullOrEmpty(cashierId))
            {
                return false;
            }

            string salesPoint = worker.SalesPoint.ToString();
            if (string.IsNullOrEmpty(salesPoint))
            {
                return false;
            }

            return worker.PosClient.UnlockCheck(cashierId, salesPoint, worker.TerminalId, check.Id);
        }
    }
}
