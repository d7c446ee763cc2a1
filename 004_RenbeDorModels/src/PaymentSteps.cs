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
        ReversalPayment
    }
}
