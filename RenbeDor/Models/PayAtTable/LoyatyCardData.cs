/*
 * Pairs an amount-change result with card info, both as public fields.
 */
using RenbeDor.Models.Messages;

namespace RenbeDor.Models.PayAtTable
{
    public class LoyatyCardData
    {
        public ChangeAmountResponse ChangeAmountResponse;
        public CardInfoMessageDefinition cardInfo;
    }
}
