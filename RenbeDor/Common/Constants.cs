/*
 * String keys shared by the commands and the worker. The first group names script commands, which
 * TerminalWorker.FindKey matches by script key, Name or Step. The second group names session
 * entries kept through SetSessionObject and GetSessionObject.
 */
using System.Collections.Generic;

namespace RenbeDor.Common
{
    /// <summary>
    /// Command keys of the scripts and session keys of the worker, as the commands spell them.
    /// </summary>
    internal static class Constants
    {
        public const string Init = "Init";
        public const string CashierMenu = "CashierMenu";
        /// <summary>
        /// Has the same text as CashierMenu, so both reach the same script command.
        /// </summary>
        public const string CashierMenuStep = "CashierMenu";
        public const string BusinessSiteStep = "BusinessSite";
        public const string Payment = "Payment";
        public const string PaymentNegative = "PaymentNegative";
        public const string RefundPayment = "RefundPayment";
        public const string ReversalPayment = "ReversalPayment";

        public const string CashierId = "CashierId";
        /// <summary>
        /// Has the same text as CashierId, so both read and write one session entry.
        /// </summary>
        public const string CashierIdNameKey = "CashierId";
        public const string SessionId = "SessionId";
        public const string AutoLogin = "AutoLogin";
        /// <summary>
        /// Holds a CheckInfo; when it is null, LoyaltyPaymentCommand goes back to CashierMenu, and
        /// AdminFinish sets it to null.
        /// </summary>
        public const string SelectedCheck = "SelectedCheck";
        public const string SelectedCheckPrintData = "SelectedCheckPrintData";
        public const string SelectedSalesPointCheckCount = "SelectedSalesPointCheckCount";
        public const string LoyaltyCheck = "LoyaltyCheck";
        public const string LoyaltyStatus = "LoyaltyStatus";
        public const string LastCheckPaid = "LastCheckPaid";
        public const string LastTrasNxtInfo = "LastTrasNxtInfo";
        /// <summary>
        /// A list of printed lines that ProcessPrintText appends to and stores back.
        /// </summary>
        public const string PrintMessage = "PrintMessage";
        public const string AmountPaid = "AmountPaid";

        /// <summary>
        /// ISO 4217 numeric code to the letters shown beside an amount.
        /// </summary>
        public static readonly IDictionary<string, string> CurrencyCodes = new Dictionary<string, string>
        {
            { "208", "DKK" }, { "578", "NOK" }, { "752", "SEK" }, { "826", "GBP" },
            { "840", "USD" }, { "946", "RON" }, { "978", "EUR" }, { "985", "PLN" }
        };
    }
}
