/*
 * Transaction type codes with explicit, non-contiguous values declared out of numeric order
 * (Credit 8 follows Gratuity 19); none is zero, so an unassigned value has no name.
 */
using System;

namespace OperaServiceLibrary.NordaRex
{
    public enum PositouchTransType
    {
        Authorize = 4,
        Void = 9,
        Gratuity = 19,
        Credit = 8,
        PostAuth = 13,
        VoidCredit = 10,
        TipAdjust = 20,
        LoyaltyIncrement = 50,
        LoyaltyRedeem = 51,
        LoyaltyDecrement = 52,
        AtomicTransaction = 60,
        AtomicInquiry = 61,
        AtomicVoid = 62,
        IssueGiftCard = 80,
        IncrementGiftCard = 81,
        DebitRequest = 94,
    }
}
