// STAND-IN: the request and event argument types of the terminal library BBS.BAXI, which cannot be
// had (see BaxiCtrl.cs); only the members ValnoLio reads or writes.
using System;

namespace BBS.BAXI
{
    public class TransferAmountArgs
    {
        public string OperID { get; set; }
        public int Type1 { get; set; }
        public int Amount1 { get; set; }
        public int Type2 { get; set; }
        public int Amount2 { get; set; }
        public int Type3 { get; set; }
        public int Amount3 { get; set; }
        public string HostData { get; set; }
        public string ArticleDetails { get; set; }
        public string PaymentConditionCode { get; set; }
        public string AuthCode { get; set; }
        public string OptionalData { get; set; }
    }

    public class AdministrationArgs
    {
        public string OperID { get; set; }
        public int AdmCode { get; set; }
        public string OptionalData { get; set; }
    }

    public class SendTldArgs
    {
        public byte[] TldField { get; set; }
        public string TldType { get; set; }
    }

    public class SendJsonArgs
    {
        public string JsonData { get; set; }
    }

    public class TransferCardDataArgs
    {
        public int TrackType { get; set; }
        public string TrackData { get; set; }
    }

    public class BiBTransactionArgs
    {
        public int Amount { get; set; }
        public string TransactionData { get; set; }
    }

    public class BiBAdministrationArgs
    {
        public int AdmCode { get; set; }
        public string OperId { get; set; }
    }

    public class DisplayTextEventArgs : EventArgs
    {
        public int DisplaytextSourceID { get; set; }
        public int DisplaytextID { get; set; }
        public string DisplayText { get; set; }
    }

    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; }
    }

    /// <summary>
    /// The fields that a local mode result and a last financial result share.
    /// </summary>
    public abstract class TransactionResultEventArgs : EventArgs
    {
        public int Result { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int IssuerId { get; set; }
        public string TruncatedPan { get; set; }
        public string Timestamp { get; set; }
        public int VerificationMethod { get; set; }
        public string SessionNumber { get; set; }
        public string StanAuth { get; set; }
        public string SequenceNumber { get; set; }
        public int TotalAmount { get; set; }
        public int RejectionSource { get; set; }
        public string RejectionReason { get; set; }
        public int TipAmount { get; set; }
        public int SurchargeAmount { get; set; }
        public string TerminalID { get; set; }
        public string AcquirerMerchantID { get; set; }
        public string CardIssuerName { get; set; }
        public string ResponseCode { get; set; }
        public string TCC { get; set; }
        public string AID { get; set; }
        public string TVR { get; set; }
        public string TSI { get; set; }
        public string ATC { get; set; }
        public string AED { get; set; }
        public string IAC { get; set; }
        public string OrganisationNumber { get; set; }
        public string BankAgent { get; set; }
        public string EncryptedPAN { get; set; }
        public string AccountType { get; set; }
        public string OptionalData { get; set; }
    }

    public class LocalModeEventArgs : TransactionResultEventArgs
    {
        public int LocalModeResultData { get; set; }
        public string XZCounter { get; set; }
    }

    public class LastFinancialResultEventArgs : TransactionResultEventArgs
    {
        public int ResultData { get; set; }
    }

    public class PrintTextEventArgs : EventArgs
    {
        public string PrintText { get; set; }
    }

    public class StdRspReceivedArgs : EventArgs
    {
        public string Response { get; set; }
    }

    public class TerminalReadyEventArgs : EventArgs
    {
    }

    public class TLDReceivedArgs : EventArgs
    {
        public byte[] TldData { get; set; }
        public string TldType { get; set; }
    }

    public class JsonReceivedArgs : EventArgs
    {
        public string JsonString { get; set; }
    }

    public class BarcodeReaderEventArgs : EventArgs
    {
        public string BarcodeText { get; set; }
    }

    public class ActivateBTCompanionEventArgs : EventArgs
    {
        public string resultData { get; set; }
        public bool sucess { get; set; }
    }

    public class BankModeTransactionStatusEventArgs : EventArgs
    {
        public bool isBankMode { get; set; }
    }
}
