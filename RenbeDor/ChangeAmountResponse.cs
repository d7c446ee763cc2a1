/*
 * Result of an amount change: success flag, resulting amount and text.
 */
namespace RenbeDor
{
    public class ChangeAmountResponse
    {
        public bool Success { get; set; } = false;
        public int NewAmount { get; set; } = 0;
        public string InfoText { get; set; }
    }
}
