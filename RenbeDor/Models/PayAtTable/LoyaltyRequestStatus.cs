/*
 * Outcome of a loyalty request: a success flag starting false, check and issuer ids, BAN with
 * expiry, and the loyalty amount.
 */
namespace RenbeDor.Models.PayAtTable
{
    public class LoyaltyRequestStatus
    {
        public bool Success { get; set; } = false;
        public string CheckChkID { get; set; }
        public string IssuerID { get; set; }
        public string BAN { get; set; }
        public string BANExpiryDate { get; set; }
        public int LoyaltyAmount { get; set; } = 0;
    }
}
