// STAND-IN for the payment terminal (a device) and its vendor library BBS.BAXI, which cannot be
// had. It holds only the members ValnoLio uses and answers from the request's own values; it is
// written from ValnoLio's calls, not from the vendor's library.
//
// DelegateCommunication chooses the mode:
// - direct (not 1): the stand-in plays the terminal. Open raises OnTerminalReady. TransferAmount,
//   Administration, TransferCardData, BiBTransaction and BiBAdministration raise one OnLocalMode:
//   Result 0, the request's code (transaction type, admin code, track type) as LocalModeResultData,
//   its amount as TotalAmount, the truncated card number of a track, the terminal id and a time
//   stamp. SendTLD raises OnTLDReceived with the same TLD. SendJson and InitPayAtTable show on the
//   (absent) screen and are accepted.
// - delegated (1, the terminal link): requests are written to the terminal through
//   OnCoreSendMessageToTerminal; CoreReceiveMessageFromTerminal turns what it sends into events.
//   Requests other than Open need the terminal on the link (OnCoreIsOpenDelegate).
// Every request before Open returns 0 with MethodRejectCode and MethodRejectInfo set.
//
// Link format, one message a frame of the agent's 2-byte length framing: byte 0 is the type, the
// rest is UTF-8 text.
//   agent -> terminal
//     'O' Open, no text: the terminal answers with its device attributes (0x63).
//     'A' TransferAmount, 'M' Administration, 'C' TransferCardData, 'B' BiBTransaction,
//     'N' BiBAdministration: the request's fields as Name=value lines (property names of the Args).
//     'J' SendJson: the JSON.  'T' SendTLD: the TLD type, a line feed, the TLD data.
//     'I' InitPayAtTable: the title, then one option a line.
//   terminal -> agent
//     0x63 device attributes: TLDs (4-character tag, 3-digit length, data); tag "1001" holds the
//          terminal id. Sets TerminalID, loads its ini, raises OnTerminalReady.
//     'L' local mode: Name=value lines (property names of LocalModeEventArgs) -> OnLocalMode.
//     'J' JSON -> OnJsonReceived.  'P' print text -> OnPrintText.  'D' display text -> OnDisplayText.
//     'T' TLD: the TLD type, a line feed, the TLD data -> OnTLDReceived.
//
// Open and the 0x63 message load BaxiIniFiles/<TerminalID>_baxi.ini beside this assembly, when it
// exists and no property was set by hand: each key sets the int or string property of that name;
// PayTable=1 with CurrencyCode and Language fills PayTableInfo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BBS.BAXI
{
    public delegate void SendMessageToTerminalHandler(string terminalId, byte[] buffer, int length);

    public delegate bool IsOpenHandler(string terminalId);

    public class BaxiCtrl
    {
        private const byte DeviceAttributes = 0x63;
        private bool _open;

        public string ClientID { get; set; } = "";
        public string DeviceString { get; set; } = "";
        public string HostIpAddress { get; set; } = "";
        public string LogFilePath { get; set; } = "";
        public string LogFilePrefix { get; set; } = "";
        public string MethodRejectInfo { get; set; } = "";
        public string MsgRouterIpAddress { get; set; } = "";
        public string MultiInstanceConfigFile { get; set; } = "";
        public string SerialDriver { get; set; } = "";
        public string SocketListenerAddress { get; set; } = "";
        public string TerminalID { get; set; } = "";
        public string TerminalSwVersion { get; set; } = "";
        public string TermType { get; set; } = "";
        public string VendorInfoExtended { get; set; } = "";
        public string EcrFormLanguage { get; set; } = "";
        public string StoreBoxAPIHost { get; set; } = "";
        public string StoreBoxAuthToken { get; set; } = "";
        public string Version { get; set; } = typeof(BaxiCtrl).Assembly.GetName().Version.ToString();

        public int DelegateCommunication { get; set; }
        public int SocketListenerPort { get; set; }
        public int MethodRejectCode { get; set; }
        public int BaudRate { get; set; }
        public int ComPort { get; set; }
        public int HostPort { get; set; }
        public int MsgRouterPort { get; set; }
        public int PrinterWidth { get; set; }
        public int DisplayWidth { get; set; }
        public int TraceLevel { get; set; }
        public int LogAutoDeleteDays { get; set; }
        public int LinkControlTimeout { get; set; }
        public int AlwaysUseTotalAmountInExtendedLM { get; set; }
        public int AutoGetCustomerInfo { get; set; }
        public int BluetoothTunnel { get; set; }
        public int CutterSupport { get; set; }
        public int IndicateEotTransaction { get; set; }
        public int MsgRouterOn { get; set; }
        public int PowerCycleCheck { get; set; }
        public int SocketListener { get; set; }
        public int TerminalReady { get; set; }
        public int TidSupervision { get; set; }
        public int Use2KBuffer { get; set; }
        public int UseDisplayTextID { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int UseMultiInstance { get; set; }
        public int UseSplitDisplayText { get; set; }
        public int PreventLoyaltyFromPurchase { get; set; }
        public int EnableEcrForm { get; set; }
        public int PinByPass { get; set; }
        public int UseMultiCurrency { get; set; }
        public int EnableStoreBox { get; set; }
        public int SplitAcquiring { get; set; }

        public byte[] TerminalDeviceData_TLD { get; set; } = new byte[0];
        public bool BaxiPropertiesManuallySet { get; set; }
        public bool ConnectionManuallyClosed { get; set; }
        public bool DoCloseConnection { get; set; } = true;
        public PayTableInfo PayTableInfo { get; set; }

        public event SendMessageToTerminalHandler OnCoreSendMessageToTerminal;
        public event IsOpenHandler OnCoreIsOpenDelegate;

        public event EventHandler<DisplayTextEventArgs> OnDisplayText;
        public event EventHandler<BaxiErrorEventArgs> OnError;
        public event EventHandler<LocalModeEventArgs> OnLocalMode;
        public event EventHandler<LastFinancialResultEventArgs> OnLastFinancialResult;
        public event EventHandler<PrintTextEventArgs> OnPrintText;
        public event EventHandler<StdRspReceivedArgs> OnStdRsp;
        public event EventHandler<TerminalReadyEventArgs> OnTerminalReady;
        public event EventHandler<TLDReceivedArgs> OnTLDReceived;
        public event EventHandler<JsonReceivedArgs> OnJsonReceived;
        public event EventHandler<BarcodeReaderEventArgs> OnBarcodeReader;
        public event EventHandler<ActivateBTCompanionEventArgs> OnActivateBTCompanion;

        public int Open()
        {
            LoadIni();
            _open = true;
            if (DelegateCommunication == 1)
            {
                Send('O', "");
            }
            else
            {
                Ready();
            }
            return 1;
        }

        public int Close()
        {
            _open = false;
            TerminalReady = 0;
            return 1;
        }

        public int TransferAmount(TransferAmountArgs args)
        {
            return Request('A', Fields(args), () => LocalMode(args.Type1, args.Amount1, args.OptionalData, null));
        }

        public int Administration(AdministrationArgs args)
        {
            return Request('M', Fields(args), () => LocalMode(args.AdmCode, 0, args.OptionalData, null));
        }

        public int TransferCardData(TransferCardDataArgs args)
        {
            return Request('C', Fields(args), () => LocalMode(args.TrackType, 0, null, args.TrackData));
        }

        public int BiBTransaction(BiBTransactionArgs args)
        {
            return Request('B', Fields(args), () => LocalMode(0, args.Amount, args.TransactionData, null));
        }

        public int BiBAdministration(BiBAdministrationArgs args)
        {
            return Request('N', Fields(args), () => LocalMode(args.AdmCode, 0, null, null));
        }

        public int SendTLD(SendTldArgs args)
        {
            return Request('T', args.TldType + "\n" + Encoding.UTF8.GetString(args.TldField ?? new byte[0]),
                () => OnTLDReceived?.Invoke(this, new TLDReceivedArgs { TldType = args.TldType ?? "", TldData = args.TldField }));
        }

        public int SendJson(SendJsonArgs args)
        {
            return Request('J', args.JsonData, () => { });
        }

        public void InitPayAtTable(string title, string[] options)
        {
            Request('I', string.Join("\n", new[] { title }.Concat(options)), () => { });
        }

        public bool WarmUp()
        {
            Release();
            return true;
        }

        /// <summary>
        /// Forgets the terminal, so that the instance serves the next one.
        /// </summary>
        public void Release()
        {
            _open = false;
            TerminalID = "";
            TerminalReady = 0;
            TerminalDeviceData_TLD = new byte[0];
            PayTableInfo = null;
            BaxiPropertiesManuallySet = false;
        }

        public void Dispose()
        {
            _open = false;
        }

        public void CoreReceiveMessageFromTerminal(byte[] buffer, int length)
        {
            if (length < 1)
            {
                return;
            }
            byte[] data = new byte[length - 1];
            Array.Copy(buffer, 1, data, 0, data.Length);
            string text = Encoding.UTF8.GetString(data);
            int lineFeed = text.IndexOf('\n');
            switch (buffer[0])
            {
                case DeviceAttributes:
                    byte[] id;
                    TerminalDeviceData_TLD = data;
                    if (TLDParser.GetTLDTag(TLDParser.TLD_TAG_TERMINAL_ID, data, out id))
                    {
                        TerminalID = new string(Conversions.ByteArr2CharArr(id, id.Length));
                    }
                    LoadIni();
                    Ready();
                    break;
                case (byte)'L':
                    OnLocalMode?.Invoke(this, Fill(new LocalModeEventArgs(), text));
                    break;
                case (byte)'J':
                    OnJsonReceived?.Invoke(this, new JsonReceivedArgs { JsonString = text });
                    break;
                case (byte)'P':
                    OnPrintText?.Invoke(this, new PrintTextEventArgs { PrintText = text });
                    break;
                case (byte)'D':
                    OnDisplayText?.Invoke(this, new DisplayTextEventArgs { DisplaytextSourceID = 1, DisplayText = text });
                    break;
                case (byte)'T':
                    OnTLDReceived?.Invoke(this, new TLDReceivedArgs
                    {
                        TldType = lineFeed < 0 ? "" : text.Substring(0, lineFeed),
                        TldData = Encoding.UTF8.GetBytes(text.Substring(lineFeed + 1))
                    });
                    break;
            }
        }

        private int Request(char type, string text, Action direct)
        {
            if (!_open)
            {
                MethodRejectCode = 1;
                MethodRejectInfo = "Terminal not open";
                return 0;
            }
            if (DelegateCommunication != 1)
            {
                direct();
                return 1;
            }
            if (OnCoreIsOpenDelegate == null || !OnCoreIsOpenDelegate(TerminalID))
            {
                MethodRejectCode = 2;
                MethodRejectInfo = "Terminal not connected";
                return 0;
            }
            Send(type, text);
            return 1;
        }

        private void Send(char type, string text)
        {
            byte[] message = Encoding.UTF8.GetBytes(type + text);
            OnCoreSendMessageToTerminal?.Invoke(TerminalID, message, message.Length);
        }

        private void Ready()
        {
            TerminalReady = 1;
            OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
        }

        private void LocalMode(int code, int amount, string optionalData, string track)
        {
            string pan = (track ?? "").Split('=', 'D')[0];
            OnLocalMode?.Invoke(this, new LocalModeEventArgs
            {
                Result = 0,
                LocalModeResultData = code,
                TotalAmount = amount,
                TruncatedPan = pan.Length > 4 ? new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4) : pan,
                TerminalID = TerminalID,
                Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss"),
                OptionalData = optionalData
            });
        }

        private void LoadIni()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(BaxiCtrl).Assembly.Location), "BaxiIniFiles", TerminalID + "_baxi.ini");
            if (BaxiPropertiesManuallySet || string.IsNullOrEmpty(TerminalID) || !File.Exists(path))
            {
                return;
            }
            string text = File.ReadAllText(path);
            Fill(this, text);
            var attributes = Fill(new TerminalAttributes(), text);
            PayTableInfo = attributes.PayTable == 1 ? new PayTableInfo { Od = new PayTableData { TermAttr = attributes } } : null;
        }

        private static string Fields(object args)
        {
            return string.Join("\n", args.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(args, null)));
        }

        /// <summary>
        /// Sets the int and string properties named by Name=value lines; other lines are skipped.
        /// </summary>
        private static T Fill<T>(T target, string lines)
        {
            foreach (string line in lines.Split('\n').Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                var property = equals > 0 ? typeof(T).GetProperty(line.Substring(0, equals).Trim()) : null;
                string value = equals > 0 ? line.Substring(equals + 1).Trim() : null;
                int number;
                if (property != null && property.PropertyType == typeof(string))
                {
                    property.SetValue(target, value, null);
                }
                else if (property != null && property.PropertyType == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    property.SetValue(target, number, null);
                }
            }
            return target;
        }
    }

    public static class TLDParser
    {
        public static byte[] TLD_TAG_TERMINAL_ID = Encoding.ASCII.GetBytes("1001");

        /// <summary>
        /// Finds a tag in a run of TLDs: 4-character tag, 3-digit length, data.
        /// </summary>
        public static bool GetTLDTag(byte[] tag, byte[] data, out byte[] value)
        {
            value = null;
            int length;
            for (int i = 0; data != null && i + 7 <= data.Length; i += 7 + length)
            {
                if (!int.TryParse(Encoding.ASCII.GetString(data, i + 4, 3), NumberStyles.None, CultureInfo.InvariantCulture, out length) || i + 7 + length > data.Length)
                {
                    return false;
                }
                if (data.Skip(i).Take(4).SequenceEqual(tag))
                {
                    value = data.Skip(i + 7).Take(length).ToArray();
                    return true;
                }
            }
            return false;
        }
    }

    public static class Conversions
    {
        public static char[] ByteArr2CharArr(byte[] data, int len)
        {
            return data.Take(len).Select(b => (char)b).ToArray();
        }
    }

    public class PayTableInfo
    {
        public PayTableData Od { get; set; }
    }

    public class PayTableData
    {
        public TerminalAttributes TermAttr { get; set; }
    }

    public class TerminalAttributes
    {
        public int PayTable { get; set; }
        public string CurrencyCode { get; set; }
        public string Language { get; set; }
    }
}
