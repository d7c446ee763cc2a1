namespace RenbeDor.Models
{
    /// <summary>
    /// Member names such as PyamentSuccess are matched by name elsewhere if parsed from text, so
    /// keep the spelling. Numeric values depend on order.
    /// </summary>
    public enum TransactionStates
    {
        Initiate,
        ReadLoyalty,
        ProcessChangeAmount,
        EnterAmount,
        MakePayment,
        PrintReceiptTerminal,
        ProcessPaymentLM,
        PendingPayment,
        PrintPendingPayReceipt,
        PrintPayReceipt,
        LoyaltyRequest,
        LoyaltyPayInitiate,
        LoyaltyTransferCardData,
        LoyaltyReceiptTerminal,
        LoyaltyPayLM,
        PrintLoyaltyPayReceipt,
        PyamentSuccess,
        PaymentFailed,
        LoyaltyPaymentFailed,
        ServerFailure,
        InvalidCurrency,
        PayLMReject,
        LoyaltyPayLMReject
    }
}
