/*
 * POS back-end contract used by the terminal commands. It covers cashier login and disconnect,
 * check lookup by table, name, table number or id, check locking, receipt and pre-check retrieval,
 * payment, loyalty and amount changes. The commands treat Login and Disconnect replies as
 * successful only when RespCode is "00".
 */
using System.Collections.Generic;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Interfaces
{
    public interface IPosClient
    {
        bool IsFreeSale { get; set; }
        bool IsServerConnected { get; set; }
        /// <summary>
        /// The commands pass the cashier id exactly as entered or as cut from the card track,
        /// before converting it to a number.
        /// </summary>
        LoginResponse Login(string operatorId, string terminalId);
        IList<CheckInfo> GetChecksByTable(string login, string salesPoint, string terminalId, string currCode);
        IList<CheckInfo> GetChecksByName(string login, string salesPoint, string terminalId, string currCode, string checkName);
        IList<CheckInfo> GetCheckByTableNumber(string login, string salesPoint, int tableNo, string terminalId, string currCode, string checkNumber, string SessionID);
        CheckInfo GetCheckById(string login, string salesPoint, string terminalId, string currCode, string checkNumber, string SessionID);
        bool LockCheck(string login, string salesPoint, string terminalId, string checkId);
        bool UnlockCheck(string login, string salesPoint, string terminalId, string checkId);
        RenbeDor.Models.Messages.PrintMsg GetECRReceipt(string login, string salesPoint, string terminalId, string checkId, string printData = null);
        RenbeDor.Models.Messages.PrintMsg GetPreCheck(string login, string salesPoint, string terminalId, string checkId, string SessionID = null, string printData = null);
        /// <summary>
        /// The two Pay overloads differ in order: this one takes SessionID before localMode, while
        /// the other takes localMode before SessionID and adds EntryMode. Positional calls past
        /// financialStatus must therefore match one order exactly.
        /// </summary>
        PaymentStatus Pay(string login, string salesPoint, string terminalId, string currCode, string checkId, string amount, string customerReceipt, string controlReceipt, string transType, string financialStatus = "1", string SessionID = null, LocalMode localMode = null, string ReceiptNro = null, int SequnceNbr = 1);
        PaymentStatus Pay(string login, string salesPoint, string terminalId, string currCode, string checkId, string amount, string customerReceipt, string controlReceipt, string transType, string financialStatus = "1", LocalMode localMode = null, string SessionID = null, string EntryMode = null, string ReceiptNro = null, int SequnceNbr = 1);
        LoyaltyRequestStatus LoyaltyRequest(string login, string salesPoint, string terminalId, string checkId, string SessionID = null);
        ChangeAmountResponse ChangeAmount(string login, string salesPoint, string terminalId, string currCode, string checkId, string amount, RenbeDor.Models.Messages.CardInfoMessageDefinition cardInfoMsg, string SessionID = null, string ReceiptNro = null);
        /// <summary>
        /// ServiceCommand.DisconnectCashier calls this with the stored cashier and session ids and
        /// clears them on "00".
        /// </summary>
        DisconnectResponse Disconnect(string userId, string terminalId, string sessionId);
    }
}
