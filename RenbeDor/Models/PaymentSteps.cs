namespace RenbeDor.Models
{
    /// <summary>
    /// Kinds of payment flow; inserting members shifts later numeric values.
    /// </summary>
    public enum PaymentSteps
    {
        Loyalty,
        Payment,
        LoyaltyPayment,
        ShowStatus,
        RefundPayment,
        ReversalPayment,

        // The payment commands' spellings of the three steps: read the loyalty card, pay, pay
        // with loyalty after the bill.
        EnterCard = Loyalty, LOYALTY_BAN = Loyalty, None = Loyalty, PaymentRequest = Loyalty,
        NoCheckBalanceDue = Loyalty, Bill = Loyalty, ENTER_NEW_AMOUNT = Loyalty,
        EnterPIN = Payment, NEW_AMOUNT = Payment, LoyaltyDiscount = Payment, CardPayment = Payment,
        CheckBalanceDue = Payment, CardReading = Payment, SHOW_INSERT_NEW_CARD_AMOUNT = Payment,
        CARD_READING = Payment, REFUND_CONFIRMATION = Payment, CARD_PAYMENT = Payment,
        PAYMENT_CONFIRMATION = Payment, MENU = Payment,
        PAYMENT = LoyaltyPayment, FIRST_CARD_PAYMENT_WITH_LOYALTY = LoyaltyPayment,
        GENERATE_LOYALTY_CHECK = LoyaltyPayment, LOYALTY_REQUEST = LoyaltyPayment
    }
}
