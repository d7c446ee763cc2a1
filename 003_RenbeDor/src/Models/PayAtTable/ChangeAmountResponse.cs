namespace RenbeDor.Models.PayAtTable
{
    /// <summary>
    /// Result of asking the till to change the amount to pay for a check.
    /// </summary>
    public class ChangeAmountResponse
    {
        public bool Success { get; set; }
        public int NewAmount { get; set; }
        public string InfoText { get; set; }
    }
}
