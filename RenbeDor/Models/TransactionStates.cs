/*
 * Lists the states a payment transaction moves through, as integer-backed enum values. A member
 * without an initializer takes the previous member's value plus one, so each value depends on
 * declaration order and on the alias lines. The aliases set the counter back to Initiate, so the
 * later block reuses the numbers of the first.
 */
namespace RenbeDor.Models
{
    /// <summary>
    /// Member names such as PyamentSuccess are matched by name elsewhere if parsed from text, so
    /// keep the spelling. Numeric values depend on order.
    /// </summary>
    public enum TransactionStates
    {
        /// <summary>
        /// The first block runs from Initiate at 0 to LoyaltyPayLMReject at 22.
        /// </summary>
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
        /// <summary>
        /// PyamentSuccess is 16 and PaymentFailed is 17.
        /// </summary>
        PyamentSuccess,
        PaymentFailed,
        LoyaltyPaymentFailed,
        ServerFailure,
        InvalidCurrency,
        PayLMReject,
        LoyaltyPayLMReject,

        // The ready state has one spelling per command; BaseCommand.ProcessCheck and FreeSale hand
        // it to the payment commands, which also re-enter with it after a partial payment.
        Ready = Initiate, initial = Initiate, Init = Initiate, READ_REQUEST = Initiate, NONE = Initiate,
        /// <summary>
        /// PRINT_RECEIPT_FINISH equals 0, so the next member, AMOUNT_PAID, gets 1, the same value
        /// as ReadLoyalty.
        /// </summary>
        LaunchMenu = Initiate, PRINT_RECEIPT_FINISH = Initiate,

        // The payment commands' own states.
        AMOUNT_PAID, AMOUNT_SELECTED, ASK_PAYMENT_AMOUNT, BAXI_ADVICE, BAXI_INVALID_AMOUNT, CARD_INFO,
        CARD_PAYMENT_WITH_LOYALTY, CONNECTION_ERROR, CardInfo, CardPayment, CardPaymentFailed,
        CardPaymentInPartial, CardPaymentSuccessWithAmount, CardRefundSuccess, CardTransferingProgress,
        CashLoyaltyPaymentCompleteReady, CashLoyaltyPaymentMessagePending, CashLoyaltyPaymentPending,
        /// <summary>
        /// Counting on, ConnectionError is 22, the same as LoyaltyPayLMReject, and DISPLAY_SLIP at
        /// 23 is the first value not shared with the first block. A switch cannot list two names
        /// with the same number as separate cases, since they are one constant.
        /// </summary>
        CashPaymentPending, CashScreenMessagePending, CompleteTransaction, ConnectionError, DISPLAY_SLIP,
        DetectCard, ECRReceipt, ECRReceiptPrinted, ECR_LOYALTY_RECEIPT, ECR_RECEIPT, ECR_TERMINAL_READY,
        EXECUTED, ErrorConnectionMsgPending, ErrorInvalidCurrencyMsgPending, ErrorScreenMessagePending,
        FAILURE_CONNECTION, FINISH, GET_CARD_INFO, GET_ECR_RECEIPT, GET_ECR_RECEIPT_TERMINAL_READY,
        GetCheckInfoForLoyaltyPending, GetLoyaltyCard, IDLE, INVALID_CURRENCY, IN_PROCESS, LOYALTY_APPROVED,
        LOYALTY_CLOSING, LOYALTY_PRINTED, LOYALTY_REQUEST, LOYALTY_SLIP_PRINTED,
        LOYALTY_VOID_LOCAL_MODE_RESULT, LOYALTY_WAIT, LaunchLoyaltyPayment, LoyaltyCapture, LoyaltyPayment,
        /// <summary>
        /// None here is 60, while the alias NONE is 0, so these two spellings are different values.
        /// </summary>
        LoyaltyPaymentSucess, LoyaltyStatus, MANAGE_CHECK, NEXT, NO_CONNECTION, NO_MONEY_RECEIVED, None,
        PAYMENT_CASH_SUCCESS, PAYMENT_COMPLETED, PAYMENT_DUE, PAYMENT_DUE_COMPLETED, PENDING,
        PROCESS_COMPLETED, PROCESS_LOYALTY, PROCESS_LOYALTY_PAYMENT, PaymentCapturing, PopMessageNoPrint,
        PrintLoyaltyReceipt, PrintReceipt, PrintScreenLoyaltyAmountPending,
        PrintScreenLoyaltyMessageLastPending, PrintScreenLoyaltyRewardPending, PrintingReceipt,
        PrintingReceiptCompleted, ProccessingLoyaltyPayment, ProccessingPayment, RECEIPT_NOT_PRINTED,
        RECEIPT_PRINTED, RECEIPT_PRINTED_VOID_LOCAL_MODE_RESULT, RECEIPT_READ, ReadyToPrintReceipt,
        ReceiptCreationSuccess, RestartPayment, SELECT_CHECK_READY, SHOW_CONNECTION_ERROR,
        SHOW_CURRENCY_ERROR, SHOW_LOYALTY_CARD_MSG, SHOW_LOYALTY_CARD_OFFLINE_CHECK,
        SHOW_LOYALTY_CARD_OFFLINE_RESPONSE, SLIP_PRINTED, ShowNextPayment, ShowThankYou, StartCashPayment,
        TEXT_PRINT, TIP_COMPLETE, Timeout, UNKNOWN, UNSUPPORTED_CURRENCY, WAITING_FOR_CARD_INFO,
        /// <summary>
        /// paymentFailed is 104 and PaymentFailed is 17, so names that differ only in case are
        /// separate states.
        /// </summary>
        WAITING_FOR_LOYALTY, paymentFailed
    }
}
