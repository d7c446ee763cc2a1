namespace RenbeDor.Models
{
    /// <summary>
    /// Init is zero, so a freshly created state field starts there.
    /// </summary>
    public enum TerminalState
    {
        Init,
        DataInput,
        ListSelection,
        PromptMessage,
        PaymentInProcess,
        RefundPaymentInProgress,
        ReversalPaymentInProgress,
        ReceiptCopyInProgress,
        PreCheckInProgress,
        Timeout,
        Canceled,
        ListScreenLocalModeReject,
        TLDPolling,
        CardInfo,
        Work,
    }
}
