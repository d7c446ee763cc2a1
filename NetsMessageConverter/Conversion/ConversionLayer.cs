/*
 * Converts between NetsRequest/NetsResponse XML documents and a BaxiCtrl payment terminal control.
 * SendDown logs a masked copy of each request, caches the header's ECRID and VersionNumber, and
 * passes the first recognised NetsRequest child to a handler. That handler copies XML fields into
 * BaxiCtrl argument objects, calls the control, and turns any return value other than 1 into a
 * MethodRejected response. Callbacks from the control go through thin wrappers to handlers that
 * fill fixed XML templates; every response gets its header from UpdateHeader and is queued with
 * SendUpQueue. FlushQueue runs after each request and each callback, and SendUp hands outgoing
 * documents to OnSendUp.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using BBS.BAXI;
using ValnoLio.Miscellaneous;
using ValnoLio.Xml;
using ValnoLio.Log;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;
using NetsMessageConverter.Handlers;

namespace NetsMessageConverter.Conversion
{
    /// <summary>
    /// Keeps one BaxiCtrl for its whole lifetime and shares two cached header values, ecrId and
    /// versionNumber, between the request path and every response it builds. It implements
    /// IDisposable so the callback subscriptions made in the constructor can be removed and the
    /// control released.
    /// </summary>
    internal class ConversionLayer : LayerQueue, IDisposable
    {
        private static byte[] TLD_TAG_TERMINAL_REBOOT = new byte[] { 0x31, 0x30, 0x31, 0x36 };

        // Baxi.net
        private BaxiCtrl _baxi;
        /// <summary>
        /// Read-only access to the same control instance this layer drives; it returns null once
        /// Dispose has run.
        /// </summary>
        public BaxiCtrl Baxi { get { return _baxi; } }

        // Misc.
        private bool _isBMStatus;
        /// <summary>
        /// ECRID from the last request header that carried one. UpdateHeader falls back to it
        /// whenever no explicit ECRID is passed, so responses to later control callbacks inherit
        /// the ECRID of the most recent request. It stays empty until a header with an ECRID
        /// attribute arrives.
        /// </summary>
        private string ecrId = "";
        /// <summary>
        /// VersionNumber from the last request header. UpdateHeader copies it onto every response,
        /// and HandleStdRspEvent forwards standard responses only while it is empty.
        /// </summary>
        private string versionNumber = "";

        /// <summary>
        /// A public delegate field rather than an event, so outside code can also assign or clear
        /// it directly. SendUp invokes it with a null sender, and Dispose sets it to null.
        /// </summary>
        public EventHandler<SendUpEventArgs> OnSendUp;

        /// <summary>
        /// Creates the control and subscribes to its callbacks. No connection is opened here; that
        /// happens only when an Open request arrives or a property change cycles the connection.
        /// </summary>
        public ConversionLayer()
        {
            // The current directory is switched to the application's base directory before the
            // control is created, so relative paths used from then on resolve there however the
            // process was started.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Each of the eleven handlers attached below has a matching removal in Dispose, so the
            // two lists must be changed together.
            _baxi = new BaxiCtrl();
            // Setup Baxi.net callbacks
            _baxi.OnDisplayText += Baxi_OnDisplayText;
            _baxi.OnError += Baxi_OnError;
            _baxi.OnLocalMode += Baxi_OnLocalMode;
            _baxi.OnLastFinancialResult += Baxi_OnLastFinancialResult;
            _baxi.OnPrintText += Baxi_OnPrintText;
            _baxi.OnStdRsp += Baxi_OnStdRsp;
            _baxi.OnTerminalReady += Baxi_OnTerminalReady;
            _baxi.OnTLDReceived += Baxi_OnTLDReceived;
            _baxi.OnJsonReceived += Baxi_OnJsonReceived;
            _baxi.OnBarcodeReader += Baxi_OnBarcodeReceived;
            _baxi.OnActivateBTCompanion += Baxi_OnActivateBTCompanion; 
        }

        /// <summary>
        /// Hides the text of StoreBoxAuthToken and Track2 elements before XML reaches the log. The
        /// backreference \1 makes the closing tag match the opening one, and [^&lt;]* spans only
        /// plain text. For example, "&lt;Track2&gt;abc&lt;/Track2&gt;" becomes
        /// "&lt;Track2&gt;***&lt;/Track2&gt;", and an empty "&lt;Track2&gt;&lt;/Track2&gt;" also
        /// gets "***". A self-closing element, or an opening tag with attributes, is not matched
        /// and passes through unchanged.
        /// </summary>
        private static string MaskSecrets(string text)
        {
            // Null is returned as it is, because Regex.Replace would throw ArgumentNullException
            // on it.
            if (text == null)
            {
                return text;
            }
            return Regex.Replace(text, "<(StoreBoxAuthToken|Track2)>[^<]*</\\1>", "<$1>***</$1>");
        }

        /// <summary>
        /// Copies the ECRID attribute of the request header into ecrId. SendDown calls it only
        /// after confirming that NetsRequest/MessageHeader exists, so the node is not null on that
        /// path. A header without ECRID leaves the earlier cached value in place rather than
        /// clearing it.
        /// </summary>
        private void CacheEcrId(XmlDocument xml)
        {
            XmlNode node = XPathUtil.XmlXpathNodeGet(xml, "NetsRequest/MessageHeader");
            XmlAttribute attribute = node.Attributes["ECRID"];
            if (attribute != null)
            {
                ecrId = attribute.Value;
            }
        }

        /// <summary>
        /// Does the same caching as CacheEcrId but reads from a NetsResponse header; the attribute
        /// lookup assumes the header node was found.
        /// </summary>
        private void CacheEcrIdForResopnse(XmlDocument xml)
        {
            XmlNode node = XPathUtil.XmlXpathNodeGet(xml, "NetsResponse/MessageHeader");
            XmlAttribute attribute = node.Attributes["ECRID"];
            if (attribute != null)
            {
                ecrId = attribute.Value;
            }
        }

        /// <summary>
        /// Caches VersionNumber the same way. A header without the attribute keeps the earlier
        /// value, so a version seen once stays on all later responses until a request supplies
        /// another value, which may be empty.
        /// </summary>
        private void CacheVersionNumber(XmlDocument xml)
        {
            XmlNode node = XPathUtil.XmlXpathNodeGet(xml, "NetsRequest/MessageHeader");
            XmlAttribute attribute = node.Attributes["VersionNumber"];
            if (attribute != null)
            {
                versionNumber = attribute.Value;
            }
        }
        
        /// <summary>
        /// Entry point for requests coming from above. A masked, pretty-printed copy is logged
        /// first. The header is cached before dispatching, so any response built inside the handler
        /// already carries this request's ECRID and VersionNumber.
        /// </summary>
        protected override void SendDown(XmlDocument xml)
        {
            Logger.Msg("ConversionLayer.SendDown", "\n" + MaskSecrets(XmlUtils.PrettyXml(XmlUtils.StringFromXml(xml))));
            if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/MessageHeader"))
            {
                CacheEcrId(xml);
                CacheVersionNumber(xml);
            }
            // Only the first matching branch in this chain runs, in the order written. A request
            // whose root has none of these children is ignored apart from the caching above and
            // the flush below. Open takes TerminalID and ECRID straight from the header attributes
            // rather than from the cache.
            if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Open"))
            {
                var terminalId = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@TerminalID");
                var ecrID = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@ECRID");
                HandleOpen(terminalId, ecrID);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Close"))
            {
                HandleClose();
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13TransferAmount"))
            {
                HandleTransferAmount(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13Administration"))
            {
                HandleAdministration(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13SendTld"))
            {
                HandleSendTld(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13SendJson"))
            {
                HandleSendJson(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13TransferCardData"))
            {
                HandleTransferCardData(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13BibTransaction"))
            {
                HandleBibTransaction(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/Dfs13BibAdministration"))
            {
                HandleBibAdministration(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/BaxiProperties"))
            {
                HandleGetBaxiProperties();
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/SetBaxiProperties"))
            {
                HandleSetBaxiProperties(xml);
            }
            else if (XPathUtil.XmlXpathMatch(xml, "NetsRequest/InitPayAtTable"))
            {
                HandleInitPayAtTable(xml);
            }
            
            // Runs after every request, including unrecognised ones, so responses queued by the
            // handler (rejections, errors, properties) are flushed before SendDown returns. An
            // exception thrown inside a handler skips this call.
            FlushQueue();
        }

        /// <summary>
        /// Outgoing path: logs a masked copy, then raises OnSendUp with the document and the
        /// broadcast flag. With no subscriber, the document is only logged.
        /// </summary>
        protected override void SendUp(XmlDocument xml, bool broadcast = false)
        {
            Logger.Msg("ConversionLayer.SendUp", "\n" + MaskSecrets(XmlUtils.PrettyXml(XmlUtils.StringFromXml(xml))));
            if (OnSendUp != null)
            {
                OnSendUp(null, new SendUpEventArgs() { XmlDocument = xml, Broadcast = broadcast });
            }
            FlushQueue();
        }

        /// <summary>
        /// Public way to report an error upward apart from the control's callbacks. It builds a
        /// Dfs13Error document and lets UpdateHeader fill the header; an empty ecrid or terminalId
        /// falls back to the cached ECRID or the control's TerminalID. It then queues the document
        /// and flushes at once, so the error goes out even when called outside SendDown.
        /// </summary>
        public void RaiseError(int code, string message, string ecrid = "", string terminalId = "")
        {
            var root = "NetsResponse/Dfs13Error/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13Error>\n" +
                    "    <ErrorCode/>\n" +
                    "    <ErrorString/>\n" +
                    "  </Dfs13Error>\n" +
                    "</NetsResponse>");

            // Convert.ToString renders the code in decimal; for example, 5 becomes "5".
            XmlUtils.SetNodeValue(response, root + "ErrorCode", Convert.ToString(code));
            XmlUtils.SetNodeValue(response, root + "ErrorString", message);

            SendUpQueue(this.UpdateHeader(response, ecrid, terminalId));
            FlushQueue();
        }

        /// <summary>
        /// Turns a control method's return value into a response. A value of 1 means accepted and
        /// produces only a log line. Any other value, for example 0 or -1, sends a MethodRejected
        /// document whose Code and Info come from the control.
        /// </summary>
        private void CheckMethodRejected(int result, string terminalId = "")
        {
            Logger.Msg("ConversionLayer.CheckMethodRejected", "Result: " + result + " = " + (result == 1 ? "Success" : "Fail"));
            if (result != 1)
            {
                var root = "NetsResponse/MethodRejected/";
                var response = XmlUtils.XmlFromString(
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                        "<NetsResponse>\n" +
                        "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                        "  <MethodRejected>\n" +
                        "    <Code/>\n" +
                        "    <Info/>\n" +
                        "  </MethodRejected>\n" +
                        "</NetsResponse>");

                // These are read right after the failing call, so they describe the most recent
                // rejection the control recorded.
                XmlUtils.SetNodeValue(response, root + "Code", _baxi.MethodRejectCode.ToString());
                XmlUtils.SetNodeValue(response, root + "Info", _baxi.MethodRejectInfo);

                // No ECRID is passed, so the cached request ECRID is used; an empty terminalId
                // falls back to the control's TerminalID.
                SendUpQueue(this.UpdateHeader(response, "", terminalId));
                FlushQueue();
            }            
        }
        
        /// <summary>
        /// The terminal ID is assigned before Open is called. The log file prefix changes only when
        /// the ECRID is exactly "BaxiCore" (case-sensitive), and HandleSetBaxiProperties later
        /// treats that prefix as a signal not to reconnect.
        /// </summary>
        private void HandleOpen(string terminalId, string ecrID)
        {
            _baxi.TerminalID = terminalId;

            if(ecrID == "BaxiCore")
            {
                _baxi.LogFilePrefix = ecrID;
            }
            int res = _baxi.Open();
            // Cleared whatever Open returned, so after any Open request a property change will
            // cycle the connection.
            _baxi.ConnectionManuallyClosed = false;
            Logger.Msg("ConversionLayer.HandleOpen", "********************************************************************************");
            Logger.Msg("ConversionLayer.HandleOpen", "Open");
            Logger.Msg("ConversionLayer.HandleOpen", "********************************************************************************");
            // No terminal ID is passed, so a rejection carries the TerminalID assigned just above.
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Closes without checking a result and sends no response. Setting ConnectionManuallyClosed
        /// stops HandleSetBaxiProperties from reopening the connection until the next Open request
        /// clears the flag.
        /// </summary>
        private void HandleClose()
        {
            _baxi.Close();
            _baxi.ConnectionManuallyClosed = true;
            Logger.Msg("ConversionLayer.HandleClose", "********************************************************************************");
            Logger.Msg("ConversionLayer.HandleClose", "Close");
            Logger.Msg("ConversionLayer.HandleClose", "********************************************************************************");
        }

        /// <summary>
        /// Maps a Dfs13TransferAmount request onto TransferAmountArgs. Several XML names differ
        /// from the argument names: TransactionType feeds Type1, ArticleNumber feeds
        /// ArticleDetails, PCC feeds PaymentConditionCode and AuthorisationCode feeds AuthCode.
        /// </summary>
        private void HandleTransferAmount(XmlDocument xml)
        {
            try
            {
                var root = "NetsRequest/Dfs13TransferAmount/";
                var args = new TransferAmountArgs();

                args.OperID = XmlUtils.GetNodeValue(xml, root + "OperId");
                // All six numeric fields go through Convert.ToInt32. A null value gives 0 and
                // "250" gives 250. Text such as "12.50" or "abc" throws FormatException, which
                // lands in the catch below before the control is called. A value above
                // int.MaxValue throws OverflowException, which this catch does not handle.
                args.Type1 = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "TransactionType"));
                args.Amount1 = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Amount1"));
                args.Type2 = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Type2"));
                args.Amount2 = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Amount2"));
                args.Type3 = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Type3"));
                args.Amount3 = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Amount3"));
                args.HostData = XmlUtils.GetNodeValue(xml, root + "HostData");
                args.ArticleDetails = XmlUtils.GetNodeValue(xml, root + "ArticleNumber");
                args.PaymentConditionCode = XmlUtils.GetNodeValue(xml, root + "PCC");
                args.AuthCode = XmlUtils.GetNodeValue(xml, root + "AuthorisationCode");
                args.OptionalData = XmlUtils.GetNodeValue(xml, root + "OptionalData");
                

                int baxiRet = _baxi.TransferAmount(args);
                // The TerminalID for any rejection response is read from the request header rather
                // than from the control.
                var terminalId = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@TerminalID");
                CheckMethodRejected(baxiRet, terminalId);
            }
            catch (FormatException)
            {
                // On a parse failure no transaction reaches the control. The request's own ECRID
                // and TerminalID are echoed in a FORMAT_ERROR response, which RaiseError flushes
                // at once.
                var terminalId = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@TerminalID");
                var ecrID = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@ECRID");
                RaiseError(ErrorCodes.FORMAT_ERROR, "FORMAT_ERROR", ecrID, terminalId);
            }
        }
        
        /// <summary>
        /// Maps Dfs13Administration onto AdministrationArgs. There is no catch here, unlike
        /// HandleTransferAmount, so a non-numeric AdmCode throws FormatException out of SendDown
        /// before the control is called and before the flush.
        /// </summary>
        private void HandleAdministration(XmlDocument xml)
        {
            var root = "NetsRequest/Dfs13Administration/";
            var args = new AdministrationArgs();

            args.OperID = XmlUtils.GetNodeValue(xml, root + "OperId");
            args.AdmCode = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "AdmCode"));
            args.OptionalData = XmlUtils.GetNodeValue(xml, root + "OptionalData");
            int res = _baxi.Administration(args);
            // Logged after the call, so the line appears even when the result is a rejection.
            Logger.Msg("ConversionLayer.HandleAdministration", "args: AdmCode: '" + args.AdmCode + "' OperID: '" + args.OperID + "' OptionalData: '" + args.OptionalData + "'");
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Sends a TLD block to the terminal. The Data text passes through Misc.StringToSeparators
        /// and is then turned into bytes by Misc.StringToBytes. HandleTLDReceivedEvent applies
        /// Misc.BytesToString and then Misc.SeparatorsToString to received data, the same pair of
        /// conversions in reverse order.
        /// </summary>
        private void HandleSendTld(XmlDocument xml)
        {
            var root = "NetsRequest/Dfs13SendTld/";
            var args = new SendTldArgs();
            string tldType = XmlUtils.GetNodeValue(xml, root + "TldType");
            string data = XmlUtils.GetNodeValue(xml, root + "Data");
            args.TldField = Misc.StringToBytes(Misc.StringToSeparators(data));
            args.TldType = tldType;
            int res = _baxi.SendTLD(args);
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Forwards the JSON text unchanged; only the control's return code is checked.
        /// </summary>
        private void HandleSendJson(XmlDocument xml)
        {
            var root = "NetsRequest/Dfs13SendJson/";
            var args = new SendJsonArgs();
            args.JsonData = XmlUtils.GetNodeValue(xml, root + "Data");
            int res = _baxi.SendJson(args);
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Origin is parsed as the track type and Track2 is passed as the track text. Track2 is one
        /// of the two element names MaskSecrets hides in log lines. A non-numeric Origin throws
        /// FormatException, which is not caught here.
        /// </summary>
        private void HandleTransferCardData(XmlDocument xml)
        {
            var root = "NetsRequest/Dfs13TransferCardData/";
            var args = new TransferCardDataArgs();
            args.TrackType = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Origin"));
            args.TrackData = XmlUtils.GetNodeValue(xml, root + "Track2");
            int res = _baxi.TransferCardData(args);
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Amount is parsed with Convert.ToInt32, so a missing value gives 0 and non-numeric text
        /// throws FormatException out of SendDown.
        /// </summary>
        private void HandleBibTransaction(XmlDocument xml)
        {
            var root = "NetsRequest/Dfs13BibTransaction/";
            var args = new BiBTransactionArgs();
            args.Amount = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "Amount"));
            args.TransactionData = XmlUtils.GetNodeValue(xml, root + "TransactionData");
            int res = _baxi.BiBTransaction(args);
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Passes the Title text and the inner text of each Options/Option element, in document
        /// order, to the control. No return value is checked and no response is queued, so this
        /// layer sends no acknowledgement for the request.
        /// </summary>
        private void HandleInitPayAtTable(XmlDocument xml)
        {
            var root = "NetsRequest/InitPayAtTable/";
            var optionNodeList = xml.SelectNodes(root + "Options/Option");
            if(optionNodeList != null)
            {
                _baxi.InitPayAtTable(XmlUtils.GetNodeValue(xml, root + "Title"), optionNodeList.Cast<XmlNode>().Select(x => x.InnerText).ToArray());
            }
        }

        /// <summary>
        /// Follows the same pattern as HandleAdministration for the BiB variant. AdmCode parsing
        /// can throw FormatException, and OperId is passed through as text.
        /// </summary>
        private void HandleBibAdministration(XmlDocument xml)
        {
            var root = "NetsRequest/Dfs13BibAdministration/";
            var args = new BiBAdministrationArgs();
            args.AdmCode = Convert.ToInt32(XmlUtils.GetNodeValue(xml, root + "AdmCode"));
            args.OperId = XmlUtils.GetNodeValue(xml, root + "OperId");
            int res = _baxi.BiBAdministration(args);
            CheckMethodRejected(res);
        }

        /// <summary>
        /// Builds a snapshot of the control's settings and state. Each template element is filled
        /// from the matching property, with numeric and flag values rendered through ToString; for
        /// example, a port of 6001 becomes "6001". The broadcast flag is forwarded to SendUpQueue,
        /// and the request path in SendDown always uses the default false.
        /// </summary>
        private void HandleGetBaxiProperties(bool broadcast = false)
        {
            var root = "NetsResponse/BaxiProperties/";
            // The element order in this template fixes the order in the response. The SetNodeValue
            // calls below fill elements by path, so their own order does not matter. A template
            // element with no matching call stays empty.
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <BaxiProperties>\n" +
                    "    <Version/>\n" +
                    "    <TerminalType/>\n" +
                    "    <TerminalID/>\n" +
                    "    <TerminalSwVersion/>\n" +
                    "    <MethodRejectInfo/>\n" +
                    "    <TerminalDeviceData_TLD/>\n" +
                    "    <MethodRejectCode/>\n" +
                    "    <LogFilePrefix/>\n" +
                    "    <LogFilePath/>\n" +
                    "    <HostIpAddress/>\n" +
                    "    <VendorInfoExtended/>\n" +
                    "    <DeviceString/>\n" +
                    "    <MultiInstanceConfigFile/>\n" +
                    "    <ClientID/>\n" +
                    "    <TraceLevel/>\n" +
                    "    <BaudRate/>\n" +
                    "    <ComPort/>\n" +
                    "    <HostPort/>\n" +
                    "    <IndicateEotTransaction/>\n" +
                    "    <CutterSupport/>\n" +
                    "    <PrinterWidth/>\n" +
                    "    <DisplayWidth/>\n" +
                    "    <PowerCycleCheck/>\n" +
                    "    <TidSupervision/>\n" +
                    "    <AutoGetCustomerInfo/>\n" +
                    "    <TerminalReady/>\n" +
                    "    <UseDisplayTextID/>\n" +
                    "    <UseExtendedLocalMode/>\n" +
                    "    <SerialDriver/>\n" +
                    "    <MsgRouterOn/>\n" +
                    "    <MsgRouterIpAddress/>\n" +
                    "    <MsgRouterPort/>\n" +
                    "    <UseSplitDisplayText/>\n" +
                    "    <Use2KBuffer/>\n" +
                    "    <SocketListener/>\n" +
                    "    <SocketListenerAddress/>\n" +
                    "    <SocketListenerPort/>\n" +
                    "    <LogAutoDeleteDays/>\n" +
                    "    <AlwaysUseTotalAmountInExtendedLM/>\n" +
                    "    <UseMultiInstance/>\n" +
                    "    <BluetoothTunnel/>\n" +
                    "    <PreventLoyaltyFromPurchase/>\n" +
                    "    <EnableEcrForm/>\n" +
                    "    <EcrFormLanguage/>\n" +
                    "    <PinByPass/>\n" +
                    "    <UseMultiCurrency/>\n" +
                    "    <DelegateCommunication/>\n" +
                    "    <LinkControlTimeout/>\n" +
                    "    <EnableStoreBox/>\n" +
                    "    <StoreBoxAPIHost/>\n" +
                    "    <StoreBoxAuthToken/>\n" +
                    "    <SplitAcquiring/>\n" +
                    "   </BaxiProperties>\n" +
                    "</NetsResponse>"
                );
            XmlUtils.SetNodeValue(response, root + "AlwaysUseTotalAmountInExtendedLM", _baxi.AlwaysUseTotalAmountInExtendedLM.ToString());
            XmlUtils.SetNodeValue(response, root + "AutoGetCustomerInfo", _baxi.AutoGetCustomerInfo.ToString());
            XmlUtils.SetNodeValue(response, root + "BaudRate", _baxi.BaudRate.ToString());
            XmlUtils.SetNodeValue(response, root + "BluetoothTunnel", _baxi.BluetoothTunnel.ToString());
            XmlUtils.SetNodeValue(response, root + "ClientID", _baxi.ClientID);
            XmlUtils.SetNodeValue(response, root + "ComPort", _baxi.ComPort.ToString());
            XmlUtils.SetNodeValue(response, root + "CutterSupport", _baxi.CutterSupport.ToString());
            XmlUtils.SetNodeValue(response, root + "DeviceString", _baxi.DeviceString);
            XmlUtils.SetNodeValue(response, root + "DisplayWidth", _baxi.DisplayWidth.ToString());
            XmlUtils.SetNodeValue(response, root + "HostIpAddress", _baxi.HostIpAddress);
            XmlUtils.SetNodeValue(response, root + "HostPort", _baxi.HostPort.ToString());
            XmlUtils.SetNodeValue(response, root + "IndicateEotTransaction", _baxi.IndicateEotTransaction.ToString());
            XmlUtils.SetNodeValue(response, root + "LogAutoDeleteDays", _baxi.LogAutoDeleteDays.ToString());
            XmlUtils.SetNodeValue(response, root + "LogFilePath", _baxi.LogFilePath);
            XmlUtils.SetNodeValue(response, root + "LogFilePrefix", _baxi.LogFilePrefix);
            XmlUtils.SetNodeValue(response, root + "MethodRejectCode", _baxi.MethodRejectCode.ToString());
            XmlUtils.SetNodeValue(response, root + "MethodRejectInfo", _baxi.MethodRejectInfo);
            XmlUtils.SetNodeValue(response, root + "MsgRouterIpAddress", _baxi.MsgRouterIpAddress);
            XmlUtils.SetNodeValue(response, root + "MsgRouterOn", _baxi.MsgRouterOn.ToString());
            XmlUtils.SetNodeValue(response, root + "MsgRouterPort", _baxi.MsgRouterPort.ToString());
            XmlUtils.SetNodeValue(response, root + "MultiInstanceConfigFile", _baxi.MultiInstanceConfigFile);
            XmlUtils.SetNodeValue(response, root + "PowerCycleCheck", _baxi.PowerCycleCheck.ToString());
            XmlUtils.SetNodeValue(response, root + "PrinterWidth", _baxi.PrinterWidth.ToString());
            XmlUtils.SetNodeValue(response, root + "SerialDriver", _baxi.SerialDriver);
            XmlUtils.SetNodeValue(response, root + "SocketListener", _baxi.SocketListener.ToString());
            XmlUtils.SetNodeValue(response, root + "SocketListenerAddress", _baxi.SocketListenerAddress);
            XmlUtils.SetNodeValue(response, root + "SocketListenerPort", _baxi.SocketListenerPort.ToString());
            // The raw device data bytes go through BytesToString and then SeparatorsToString, the
            // same conversions HandleTLDReceivedEvent uses for received TLD data.
            XmlUtils.SetNodeValue(response, root + "TerminalDeviceData_TLD", Misc.SeparatorsToString(Misc.BytesToString(_baxi.TerminalDeviceData_TLD)));
            XmlUtils.SetNodeValue(response, root + "TerminalID", _baxi.TerminalID);
            XmlUtils.SetNodeValue(response, root + "TerminalReady", _baxi.TerminalReady.ToString());
            XmlUtils.SetNodeValue(response, root + "TerminalSwVersion", _baxi.TerminalSwVersion);
            XmlUtils.SetNodeValue(response, root + "TerminalType", _baxi.TermType);
            XmlUtils.SetNodeValue(response, root + "TidSupervision", _baxi.TidSupervision.ToString());
            XmlUtils.SetNodeValue(response, root + "TraceLevel", _baxi.TraceLevel.ToString());
            XmlUtils.SetNodeValue(response, root + "Use2KBuffer", _baxi.Use2KBuffer.ToString());
            XmlUtils.SetNodeValue(response, root + "UseDisplayTextID", _baxi.UseDisplayTextID.ToString());
            XmlUtils.SetNodeValue(response, root + "UseExtendedLocalMode", _baxi.UseExtendedLocalMode.ToString());
            XmlUtils.SetNodeValue(response, root + "UseMultiInstance", _baxi.UseMultiInstance.ToString());
            XmlUtils.SetNodeValue(response, root + "UseSplitDisplayText", _baxi.UseSplitDisplayText.ToString());
            XmlUtils.SetNodeValue(response, root + "VendorInfoExtended", _baxi.VendorInfoExtended);
            XmlUtils.SetNodeValue(response, root + "Version", Misc.SeparatorsToString(_baxi.Version));
            XmlUtils.SetNodeValue(response, root + "PreventLoyaltyFromPurchase", _baxi.PreventLoyaltyFromPurchase.ToString());
            XmlUtils.SetNodeValue(response, root + "EnableEcrForm", _baxi.EnableEcrForm.ToString());
            XmlUtils.SetNodeValue(response, root + "EcrFormLanguage", _baxi.EcrFormLanguage);
            XmlUtils.SetNodeValue(response, root + "PinByPass", _baxi.PinByPass.ToString());
            XmlUtils.SetNodeValue(response, root + "UseMultiCurrency", _baxi.UseMultiCurrency.ToString());
            XmlUtils.SetNodeValue(response, root + "DelegateCommunication", _baxi.DelegateCommunication.ToString());
            XmlUtils.SetNodeValue(response, root + "EnableStoreBox", _baxi.EnableStoreBox.ToString());
            XmlUtils.SetNodeValue(response, root + "StoreBoxAPIHost", _baxi.StoreBoxAPIHost.ToString());
            // The token is placed in the response as it is; only the copy SendUp writes to the log
            // is masked through MaskSecrets.
            XmlUtils.SetNodeValue(response, root + "StoreBoxAuthToken", _baxi.StoreBoxAuthToken.ToString());
            XmlUtils.SetNodeValue(response, root + "LinkControlTimeout", _baxi.LinkControlTimeout.ToString());
            XmlUtils.SetNodeValue(response, root + "SplitAcquiring", _baxi.SplitAcquiring.ToString());
            Logger.Debug("ConversionLayer.HandleGetBaxiProperties", "Sending up");
            // isBaxiProperties is true, so UpdateHeader never switches the ECRID to
            // "OnePayAtTable", even if a property value contains the pay_table marker text. No
            // ECRID or terminal ID is passed, so the cached ECRID and the control's TerminalID are
            // used.
            SendUpQueue(this.UpdateHeader(response, "", "", true), broadcast);
        }
        
        /// <summary>
        /// Applies settings by reflection. Each child element name is looked up as a public
        /// property of the control, matched exactly and case-sensitively. Names with no such
        /// property, including nodes named "#text" or "#comment", are skipped. Only int and string
        /// properties are assigned; a property of any other type is logged but keeps its value.
        /// </summary>
        private void HandleSetBaxiProperties(XmlDocument xml)
        {
            var xpath = "NetsRequest/SetBaxiProperties";
            var skipClose = false;
            foreach (System.Xml.XmlNode node in XPathUtil.XmlXpathNodeGet(xml, xpath).ChildNodes)
            {
                var name = node.Name;
                var newValue = node.InnerText;
                var property = _baxi.GetType().GetProperty(name);
                if (property == null)
                {
                    continue;
                }
                // The old value is captured before assignment for the log line. int.Parse throws
                // on text such as "" or "1.5". When it does, properties set earlier in the loop
                // stay changed, and the reconnect and the response below are skipped.
                var oldValue = Convert.ToString(property.GetValue(_baxi, null));
                if (property.PropertyType == typeof(int))
                {
                    property.SetValue(_baxi, int.Parse(newValue), null);
                }
                else if (property.PropertyType == typeof(string))
                {
                    property.SetValue(_baxi, newValue, null);
                }

                // The StoreBoxAuthToken value is replaced by *** on both sides of the log line;
                // every other property is logged as it is.
                var isSecret = property.Name.Equals("StoreBoxAuthToken");
                Logger.Msg("ConversionLayer.HandleSetBaxiProperties", "Baxi." + property.Name + " changed from " + (isSecret ? "***" : oldValue) + " to " + (isSecret ? "***" : property.GetValue(_baxi, null)));
                // When LogFilePrefix was "BaxiCore" (set by HandleOpen for that ECRID), assigning
                // it again makes the method return after the loop. This applies even if the new
                // value is the same.
                if(oldValue.Equals("BaxiCore") && property.Name.Equals("LogFilePrefix"))
                {
                    skipClose = true;
                }
            }
            // The early return skips the manual-set flag, the Close/Open cycle and the
            // SetBaxiProperties response, so no reply is queued for that request.
            if(skipClose)
            {
                return;
            }
            // After the changes, the connection is cycled with Close and then Open. This is
            // skipped while ConnectionManuallyClosed is set, which HandleClose leaves until the
            // next Open request.
            _baxi.BaxiPropertiesManuallySet = true;
            if(!_baxi.ConnectionManuallyClosed)
            {                
                // In bypass delegation, DoCloseConnection is cleared only around this Close. It is
                // set back to true after Open in every delegation mode. The Open result is not
                // checked, so a failed reopen produces no MethodRejected response.
                if (_baxi.DelegateCommunication == (int)DoDelegation.bypass)
                {
                    _baxi.DoCloseConnection = false;
                }
                _baxi.Close();
                _baxi.Open();
                _baxi.DoCloseConnection = true;
            }
            var terminalId = XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@TerminalID");
            var response = XmlUtils.XmlFromString(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                "<NetsResponse>\n" +
                "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                "  <SetBaxiProperties/>\n" +
                "</NetsResponse>");
            // The request's TerminalID is written to the control after the reopen, and the same
            // value goes to UpdateHeader. If it is empty, UpdateHeader falls back to the control's
            // TerminalID, which now holds that same value.
            _baxi.TerminalID = terminalId;
            Logger.Debug("ConversionLayer.HandleSetBaxiProperties", "Sending up");
            SendUpQueue(this.UpdateHeader(response, "", terminalId));
        }
        
        /// <summary>
        /// Each callback wrapper builds and queues its response through the matching Handle method
        /// and then flushes. These callbacks do not pass through SendDown, whose own flush covers
        /// only request handling.
        /// </summary>
        private void Baxi_OnDisplayText(object sender, DisplayTextEventArgs args)
        {
            HandleDisplayTextEvent(sender, args);
            FlushQueue();
        }

        /// <summary>
        /// Follows the same wrap-and-flush pattern for bank mode status, using
        /// HandleIsBMStatusEvent.
        /// </summary>
        private void Baxi_OnBankModeTransactionStatus(object sender, BankModeTransactionStatusEventArgs args)
        {
            HandleIsBMStatusEvent(sender, args);
            FlushQueue();
        }

        /// <summary>
        /// Errors reported by the control are converted by HandleErrorEvent and flushed here.
        /// RaiseError, by contrast, is called directly and flushes itself.
        /// </summary>
        private void Baxi_OnError(object sender, BaxiErrorEventArgs args)
        {
            HandleErrorEvent(sender, args);
            FlushQueue();
        }
        
        private void Baxi_OnLocalMode(object sender, LocalModeEventArgs args)
        {
            HandleLocalModeEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnLastFinancialResult(object sender, LastFinancialResultEventArgs args)
        {
            HandleLastFinancialResultEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnPrintText(object sender, PrintTextEventArgs args)
        {
            HandlePrinterTextEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnStdRsp(object sender, StdRspReceivedArgs args)
        {
            HandleStdRspEvent(sender, args);
            FlushQueue();
        }

        /// <summary>
        /// Terminal-ready responses may carry pay-at-table data that changes the ECRID chosen by
        /// UpdateHeader; see HandleTerminalReadyEvent.
        /// </summary>
        private void Baxi_OnTerminalReady(object sender, TerminalReadyEventArgs args)
        {
            HandleTerminalReadyEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnTLDReceived(object sender, TLDReceivedArgs args)
        {
            HandleTLDReceivedEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnJsonReceived(object sender, JsonReceivedArgs args)
        {
            HandleJsonReceivedEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnBarcodeReceived(object sender, BarcodeReaderEventArgs args)
        {
            HandleBarcodeReaderReceivedEvent(sender, args);
            FlushQueue();
        }

        private void Baxi_OnActivateBTCompanion(object sender, ActivateBTCompanionEventArgs args)
        {
            HandleActivateBTCompanionEvent(sender, args);
            FlushQueue();
        }

        /// <summary>
        /// Forwards the bank mode status as "True" or "False", the text Convert.ToString gives for
        /// a bool, and also stores the flag in _isBMStatus.
        /// </summary>
        private void HandleIsBMStatusEvent(object sender, BankModeTransactionStatusEventArgs args)
        {
            var root = "NetsResponse/Dfs13IsBMStatus/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "    <Dfs13IsBMStatus>\n" +
                    "	     <Text />\n" +
                    "    </Dfs13IsBMStatus>\n" +
                    "</NetsResponse>");
            XmlUtils.SetNodeValue(response, root + "Text", Convert.ToString(args.isBankMode));
            _isBMStatus = args.isBankMode;
            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Copies every local-mode result field into the Dfs13LocalMode template. Non-string values
        /// go through Convert.ToString; for example, a total of 12500 becomes "12500". SiteID is
        /// taken from AcquirerMerchantID. XZCounter is the one field this message has that
        /// Dfs13LastFinancialResult lacks.
        /// </summary>
        private void HandleLocalModeEvent(object sender, LocalModeEventArgs args)
        {
            var root = "NetsResponse/Dfs13LocalMode/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\" /> \n" +
                    "  <Dfs13LocalMode>\n" +
                    "  	<Result/>\n" +
                    "  	<ResultData/>\n" +
                    "    <Accumulator/>\n" +
                    "    <IssuerID/>\n" +
                    "    <TruncatedPAN/>\n" +
                    "    <TimeStamp/>\n" +
                    "    <CVM/>\n" +
                    "    <SessionNumber/>\n" +
                    "    <StanAuth/>\n" +
                    "    <SequenceNumber/>\n" +
                    "    <TotalAmount/>\n" +
                    "    <RejectionSource/>\n" +
                    "    <RejectionReason/>\n" +
                    "    <TipAmount/>\n" +
                    "    <SurchargeAmount/>\n" +
                    "    <TerminalID/>\n" +
                    "    <SiteID/>\n" +
                    "    <CardIssuerName/>\n" +
                    "    <ResponseCode/>\n" +
                    "    <TCC/>\n" +
                    "    <AID/>\n" +
                    "    <TVR/>\n" +
                    "    <TSI/>\n" +
                    "    <ATC/>\n" +
                    "    <AED/>\n" +
                    "    <IAC/>\n" +
                    "  	<OrganisationNumber/>\n" +
                    "  	<BankAgent/>\n" +
                    "  	<EncryptedPAN/>\n" +
                    "  	<AccountType/>\n" +
                    "  	<OptionalData/>\n" +
                    "  	<XZCounter/>\n" +
                    "  </Dfs13LocalMode>\n" +
                    "</NetsResponse>");

            XmlUtils.SetNodeValue(response, root + "Result", Convert.ToString(args.Result));
            XmlUtils.SetNodeValue(response, root + "ResultData", Convert.ToString(args.LocalModeResultData));
            XmlUtils.SetNodeValue(response, root + "Accumulator", Convert.ToString(args.AccumulatorUpdate));
            XmlUtils.SetNodeValue(response, root + "IssuerID", Convert.ToString(args.IssuerId));
            XmlUtils.SetNodeValue(response, root + "TruncatedPAN", args.TruncatedPan);
            XmlUtils.SetNodeValue(response, root + "TimeStamp", args.Timestamp);
            XmlUtils.SetNodeValue(response, root + "CVM", Convert.ToString(args.VerificationMethod));
            XmlUtils.SetNodeValue(response, root + "SessionNumber", args.SessionNumber);
            XmlUtils.SetNodeValue(response, root + "StanAuth", args.StanAuth);
            XmlUtils.SetNodeValue(response, root + "SequenceNumber", args.SequenceNumber);
            XmlUtils.SetNodeValue(response, root + "TotalAmount", Convert.ToString(args.TotalAmount));
            XmlUtils.SetNodeValue(response, root + "RejectionSource", Convert.ToString(args.RejectionSource));
            XmlUtils.SetNodeValue(response, root + "RejectionReason", args.RejectionReason);
            XmlUtils.SetNodeValue(response, root + "TipAmount", Convert.ToString(args.TipAmount));
            XmlUtils.SetNodeValue(response, root + "SurchargeAmount", Convert.ToString(args.SurchargeAmount));
            XmlUtils.SetNodeValue(response, root + "TerminalID", args.TerminalID);
            XmlUtils.SetNodeValue(response, root + "SiteID", args.AcquirerMerchantID);
            XmlUtils.SetNodeValue(response, root + "CardIssuerName", args.CardIssuerName);
            XmlUtils.SetNodeValue(response, root + "ResponseCode", args.ResponseCode);
            XmlUtils.SetNodeValue(response, root + "TCC", args.TCC);
            XmlUtils.SetNodeValue(response, root + "AID", args.AID);
            XmlUtils.SetNodeValue(response, root + "TVR", args.TVR);
            XmlUtils.SetNodeValue(response, root + "TSI", args.TSI);
            XmlUtils.SetNodeValue(response, root + "ATC", args.ATC);
            XmlUtils.SetNodeValue(response, root + "AED", args.AED);
            XmlUtils.SetNodeValue(response, root + "IAC", args.IAC);
            XmlUtils.SetNodeValue(response, root + "OrganisationNumber", args.OrganisationNumber);
            XmlUtils.SetNodeValue(response, root + "BankAgent", args.BankAgent);
            XmlUtils.SetNodeValue(response, root + "EncryptedPAN", args.EncryptedPAN);
            XmlUtils.SetNodeValue(response, root + "AccountType", args.AccountType);
            XmlUtils.SetNodeValue(response, root + "OptionalData", args.OptionalData);
            XmlUtils.SetNodeValue(response, root + "XZCounter", args.XZCounter);

            // No ECRID is passed, so UpdateHeader uses the cached one, unless some field's text
            // contains "pay_table":1.
            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Uses the same field mapping as HandleLocalModeEvent for the last financial result. The
        /// differences are that ResultData comes from args.ResultData and there is no XZCounter
        /// element.
        /// </summary>
        private void HandleLastFinancialResultEvent(object sender, LastFinancialResultEventArgs args)
        {
            var root = "NetsResponse/Dfs13LastFinancialResult/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13LastFinancialResult>\n" +
                    "  	<Result/>\n" +
                    "  	<ResultData/>\n" +
                    "    <Accumulator/>\n" +
                    "    <IssuerID/>\n" +
                    "    <TruncatedPAN/>\n" +
                    "    <TimeStamp/>\n" +
                    "    <CVM/>\n" +
                    "    <SessionNumber/>\n" +
                    "    <StanAuth/>\n" +
                    "    <SequenceNumber/>\n" +
                    "    <TotalAmount/>\n" +
                    "    <RejectionSource/>\n" +
                    "    <RejectionReason/>\n" +
                    "    <TipAmount/>\n" +
                    "    <SurchargeAmount/>\n" +
                    "    <TerminalID/>\n" +
                    "    <SiteID/>\n" +
                    "    <CardIssuerName/>\n" +
                    "    <ResponseCode/>\n" +
                    "    <TCC/>\n" +
                    "    <AID/>\n" +
                    "    <TVR/>\n" +
                    "    <TSI/>\n" +
                    "    <ATC/>\n" +
                    "    <AED/>\n" +
                    "    <IAC/>\n" +
                    "  	<OrganisationNumber/>\n" +
                    "  	<BankAgent/>\n" +
                    "  	<EncryptedPAN/>\n" +
                    "  	<AccountType/>\n" +
                    "  	<OptionalData/>\n" +
                    "  </Dfs13LastFinancialResult>\n" +
                    "</NetsResponse>");

            XmlUtils.SetNodeValue(response, root + "Result", Convert.ToString(args.Result));
            XmlUtils.SetNodeValue(response, root + "ResultData", Convert.ToString(args.ResultData));
            XmlUtils.SetNodeValue(response, root + "Accumulator", Convert.ToString(args.AccumulatorUpdate));
            XmlUtils.SetNodeValue(response, root + "IssuerID", Convert.ToString(args.IssuerId));
            XmlUtils.SetNodeValue(response, root + "TruncatedPAN", args.TruncatedPan);
            XmlUtils.SetNodeValue(response, root + "TimeStamp", args.Timestamp);
            XmlUtils.SetNodeValue(response, root + "CVM", Convert.ToString(args.VerificationMethod));
            XmlUtils.SetNodeValue(response, root + "SessionNumber", args.SessionNumber);
            XmlUtils.SetNodeValue(response, root + "StanAuth", args.StanAuth);
            XmlUtils.SetNodeValue(response, root + "SequenceNumber", args.SequenceNumber);
            XmlUtils.SetNodeValue(response, root + "TotalAmount", Convert.ToString(args.TotalAmount));
            XmlUtils.SetNodeValue(response, root + "RejectionSource", Convert.ToString(args.RejectionSource));
            XmlUtils.SetNodeValue(response, root + "RejectionReason", args.RejectionReason);
            XmlUtils.SetNodeValue(response, root + "TipAmount", Convert.ToString(args.TipAmount));
            XmlUtils.SetNodeValue(response, root + "SurchargeAmount", Convert.ToString(args.SurchargeAmount));
            XmlUtils.SetNodeValue(response, root + "TerminalID", args.TerminalID);
            XmlUtils.SetNodeValue(response, root + "SiteID", args.AcquirerMerchantID);
            XmlUtils.SetNodeValue(response, root + "CardIssuerName", args.CardIssuerName);
            XmlUtils.SetNodeValue(response, root + "ResponseCode", args.ResponseCode);
            XmlUtils.SetNodeValue(response, root + "TCC", args.TCC);
            XmlUtils.SetNodeValue(response, root + "AID", args.AID);
            XmlUtils.SetNodeValue(response, root + "TVR", args.TVR);
            XmlUtils.SetNodeValue(response, root + "TSI", args.TSI);
            XmlUtils.SetNodeValue(response, root + "ATC", args.ATC);
            XmlUtils.SetNodeValue(response, root + "AED", args.AED);
            XmlUtils.SetNodeValue(response, root + "IAC", args.IAC);
            XmlUtils.SetNodeValue(response, root + "OrganisationNumber", args.OrganisationNumber);
            XmlUtils.SetNodeValue(response, root + "BankAgent", args.BankAgent);
            XmlUtils.SetNodeValue(response, root + "EncryptedPAN", args.EncryptedPAN);
            XmlUtils.SetNodeValue(response, root + "AccountType", args.AccountType);
            XmlUtils.SetNodeValue(response, root + "OptionalData", args.OptionalData);


            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Converts a control error into Dfs13Error, the same shape RaiseError builds, so the two
        /// sources cannot be told apart by structure. Here the header uses the cached ECRID and the
        /// control's TerminalID.
        /// </summary>
        private void HandleErrorEvent(object sender, BaxiErrorEventArgs args)
        {
            var root = "NetsResponse/Dfs13Error/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13Error>\n" +
                    "    <ErrorCode/>\n" +
                    "    <ErrorString/>\n" +
                    "  </Dfs13Error>\n" +
                    "</NetsResponse>");
            XmlUtils.SetNodeValue(response, root + "ErrorCode", Convert.ToString(args.ErrorCode));
            XmlUtils.SetNodeValue(response, root + "ErrorString", args.ErrorString);

            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// The template's Source and TextID attributes and its "DEFAULT TEXT" content are each set
        /// from the event's source ID, text ID and display text.
        /// </summary>
        private void HandleDisplayTextEvent(object sender, DisplayTextEventArgs args)
        {
            var root = "NetsResponse/Dfs13DisplayText/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "    <Dfs13DisplayText>\n" +
                    "	      <Text Source=\"1\" TextID=\"1003\">DEFAULT TEXT</Text>\n" +
                    "    </Dfs13DisplayText>\n" +
                    "</NetsResponse>");
            XmlUtils.SetNodeAttribute(response, root + "Text", "Source", Convert.ToString(args.DisplaytextSourceID));
            XmlUtils.SetNodeAttribute(response, root + "Text", "TextID", Convert.ToString(args.DisplaytextID));
            XmlUtils.SetNodeValue(response, root + "Text", args.DisplayText);

            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Print text goes through Misc.SeparatorsToString before being stored, the same conversion
        /// applied to received TLD data.
        /// </summary>
        private void HandlePrinterTextEvent(object sender, PrintTextEventArgs args)
        {
            var root = "NetsResponse/Dfs13PrintText/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13PrintText>\n" +
                    "     <Text/>\n" +
                    "  </Dfs13PrintText>\n" +
                    "</NetsResponse>");
            string text = args.PrintText;           
            text = Misc.SeparatorsToString(text);
            XmlUtils.SetNodeValue(response, root + "Text", text);
            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Standard responses are forwarded only while the cached VersionNumber is empty.
        /// UpdateHeader always writes that attribute, so the lookup below finds it. After a request
        /// header with VersionNumber="2", every later StdRsp is dropped until a header with an
        /// empty VersionNumber attribute resets the cache.
        /// </summary>
        private void HandleStdRspEvent(object sender, StdRspReceivedArgs args)
        {
            var root = "NetsResponse/Dfs13StdRsp/";
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "    <Dfs13StdRsp>\n" +
                    "      <Response/>\n" +
                    "    </Dfs13StdRsp>\n" +
                    "</NetsResponse>");
            XmlUtils.SetNodeValue(response, root + "Response", Convert.ToString(args.Response));

            response = this.UpdateHeader(response);
            if (response.SelectSingleNode("/NetsResponse/MessageHeader/@VersionNumber").Value == string.Empty)
            {
                SendUpQueue(response);
            }
        }

        /// <summary>
        /// OptionalData sits beside Dfs13TerminalReady under the root, not inside it. It is filled
        /// only when pay-at-table info exists with PayTable equal to 1, serialized to JSON by
        /// JavaScriptSerializer; otherwise it stays empty.
        /// </summary>
        private void HandleTerminalReadyEvent(object sender, TerminalReadyEventArgs args)
        {
            var response = XmlUtils.XmlFromString(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13TerminalReady/>\n" +
                    "  <OptionalData />\n" +
                    "</NetsResponse>");

            if(_baxi.PayTableInfo != null && _baxi.PayTableInfo.Od.TermAttr.PayTable == 1)
            {
                JavaScriptSerializer oSerializer = new JavaScriptSerializer();
                XmlUtils.SetNodeValue(response, "NetsResponse/OptionalData", oSerializer.Serialize(_baxi.PayTableInfo));
            }
            // UpdateHeader then searches the whole document text for "pay_table":1. If the
            // serialized JSON contains that exact text, the ECRID becomes "OnePayAtTable" instead
            // of the cached value.
            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Received TLD bytes become text through BytesToString and then SeparatorsToString, the
        /// reverse of HandleSendTld's conversions. NUL characters are stripped from TldType because
        /// XML 1.0 does not allow them in text.
        /// </summary>
        private void HandleTLDReceivedEvent(object sender, TLDReceivedArgs args)
        {         
            var root = "NetsResponse/Dfs13TldReceived/";
            string data = Misc.SeparatorsToString(Misc.BytesToString(args.TldData));

            var response = XmlUtils.XmlFromString(
                     "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13TldReceived>\n" +
                    "     <TldType/>\n" +
                    "     <Data/>\n" +
                    "  </Dfs13TldReceived>\n" +
                    "</NetsResponse>");

            XmlUtils.SetNodeValue(response, root + "Data", data);
            XmlUtils.SetNodeValue(response, root + "TldType", args.TldType.Replace('\0'.ToString(), ""));
            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// NUL characters are removed from the JSON text for the same reason as in
        /// HandleTLDReceivedEvent; nothing else in the string is changed or checked.
        /// </summary>
        private void HandleJsonReceivedEvent(object sender, JsonReceivedArgs args)
        {
            var root = "NetsResponse/Dfs13JsonReceived/";
            var response = XmlUtils.XmlFromString(
                     "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13JsonReceived>\n" +
                    "    <Data/>\n" +
                    "  </Dfs13JsonReceived>\n" +
                    "</NetsResponse>");

            XmlUtils.SetNodeValue(response, root + "Data", args.JsonString.Replace('\0'.ToString(), ""));
            
            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Barcode text gets the same NUL stripping and is otherwise passed on as it is.
        /// </summary>
        private void HandleBarcodeReaderReceivedEvent(object sender, BarcodeReaderEventArgs args)
        {
            var root = "NetsResponse/Dfs13BarcodeReader/";
            var response = XmlUtils.XmlFromString(
                     "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13BarcodeReader>\n" +
                    "     <Data/>\n" +
                    "  </Dfs13BarcodeReader>\n" +
                    "</NetsResponse>");
            XmlUtils.SetNodeValue(response, root + "Data", args.BarcodeText.Replace('\0'.ToString(), ""));

            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Both event values are rendered with Convert.ToString, so a bool success flag appears as
        /// "True" or "False".
        /// </summary>
        private void HandleActivateBTCompanionEvent(object sender, ActivateBTCompanionEventArgs args)
        {
            var root = "NetsResponse/Dfs13ActivateBTCompanion/";
            var response = XmlUtils.XmlFromString(
                     "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
                    "<NetsResponse>\n" +
                    "  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> \n" +
                    "  <Dfs13ActivateBTCompanion>\n" +
                    "     <ResultData/>\n" +
                    "     <Success/>\n" +
                    "  </Dfs13ActivateBTCompanion>\n" +
                    "</NetsResponse>");
            XmlUtils.SetNodeValue(response, root + "ResultData", Convert.ToString(args.resultData));
            XmlUtils.SetNodeValue(response, root + "Success", Convert.ToString(args.sucess));

            SendUpQueue(this.UpdateHeader(response));
        }

        /// <summary>
        /// Stamps the shared header on a response in place and returns the same document.
        /// TerminalID is the argument when non-empty, otherwise the control's. ECRID is the
        /// argument when non-empty; otherwise it is "OnePayAtTable" if this is not the properties
        /// snapshot and the document text contains "pay_table":1 exactly, else the cached ecrId. A
        /// space after the colon does not match. Example: with a cached ecrId of "E1",
        /// RaiseError(code, msg, "", "T9") yields TerminalID "T9" and ECRID "E1".
        /// </summary>
        private XmlDocument UpdateHeader(XmlDocument xml, string ecrIdParam = "", string terminalIdParam = "", bool isBaxiProperties = false)
        {
            XmlUtils.SetNodeAttribute(xml, "NetsResponse/MessageHeader", "TerminalID", terminalIdParam != "" ? terminalIdParam : _baxi.TerminalID);

            if (!isBaxiProperties && xml.InnerXml.Contains("\"pay_table\":1"))
            {
                XmlUtils.SetNodeAttribute(xml, "NetsResponse/MessageHeader", "ECRID", ecrIdParam != "" ? ecrIdParam : "OnePayAtTable");
            }
            else
            {
                XmlUtils.SetNodeAttribute(xml, "NetsResponse/MessageHeader", "ECRID", ecrIdParam != "" ? ecrIdParam : ecrId);
            }
            
            // Callers cannot override VersionNumber; it is always the cached request value,
            // possibly empty.
            XmlUtils.SetNodeAttribute(xml, "NetsResponse/MessageHeader", "VersionNumber", versionNumber);
            return xml;
        }

        /// <summary>
        /// Removes the same eleven subscriptions the constructor added and clears OnSendUp, so no
        /// more documents are handed out. It then disposes and drops the control. Afterwards, any
        /// member that uses _baxi, including a second Dispose, throws NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            _baxi.OnDisplayText -= Baxi_OnDisplayText;
            _baxi.OnError -= Baxi_OnError;
            _baxi.OnLocalMode -= Baxi_OnLocalMode;
            _baxi.OnLastFinancialResult -= Baxi_OnLastFinancialResult;
            _baxi.OnPrintText -= Baxi_OnPrintText;
            _baxi.OnStdRsp -= Baxi_OnStdRsp;
            _baxi.OnTerminalReady -= Baxi_OnTerminalReady;
            _baxi.OnTLDReceived -= Baxi_OnTLDReceived;
            _baxi.OnJsonReceived -= Baxi_OnJsonReceived;
            _baxi.OnBarcodeReader -= Baxi_OnBarcodeReceived;
            _baxi.OnActivateBTCompanion -= Baxi_OnActivateBTCompanion;

            // Logged before disposal because TerminalID can no longer be read once _baxi is null.
            Logger.Msg("ConversionLayer.Dispose", "Baxi.net instance disposing. " + _baxi.TerminalID);
            
            this.OnSendUp = null;
            _baxi.Dispose();
            _baxi = null;
        }
    }
}
