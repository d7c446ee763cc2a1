/*
 * Lists terminal states: fifteen base states numbered Init 0 to Work 14, nine aliases all equal to
 * ListScreenLocalModeReject (11), and further named states for the commands. Since aliases share
 * one value, a check for StandBy_WaitingCardRemove also matches LocalMode or GoingToPreviousState,
 * and a switch may list only one name per value.
 */
namespace RenbeDor.Models
{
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

        // Waiting for the card to be removed after a local-mode result 2: the worker then hands
        // the ready message to HandleCardRemove.
        LocalMode = ListScreenLocalModeReject, T1PaymentResult = ListScreenLocalModeReject,
        GoingToPreviousState = ListScreenLocalModeReject,
        StandBy_WaitingCardRemove = ListScreenLocalModeReject,
        CancellingTransaction = ListScreenLocalModeReject, DisplayMessage = ListScreenLocalModeReject,
        NAVIGATION_TO_COMMAND = ListScreenLocalModeReject, CardRemoveFromReader = ListScreenLocalModeReject,
        WAIT_FOR_CARD_REMOVE = ListScreenLocalModeReject,

        // The commands' other states.
        ADMIN_AFTER_POS_C, ADMIN_FEATURE_PRINT_1, ADMIN_SEND_RECEIPT_COPY, AgentProcessing, AtProcess,
        /// <summary>
        /// ERROR and Error are separate members; Enum.Parse, which is case-sensitive by default,
        /// returns the one whose case matches the text.
        /// </summary>
        CARD_PAYMENT, Continue, Disconnected, Display, ERROR, EnterTableNumber, Error, ForceOffline,
        GET_USER_INPUT, Idle, Input, OFF, OperatorHandling, PERSONALIZATION, PROCESSING, ProcessPrintText,
        ProcessString, ProcessingPayment, ProcessingTransaction, SELECT_PAYMENT_METHOD_MENU, SELECT_PAY_CASH,
        ScriptCommandResult, SendingDisplayCommand, SendingKeyCommandToCashier, T1Processing, UPDATE_REQUIRED,
        WaitForCardInfoResult, WaitingForResult
    }
}
