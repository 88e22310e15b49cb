/*
 * Media type codes with explicit values; none is zero, so an unassigned field holds 0 rather than
 * Unknown (99).
 */
namespace OperaServiceLibrary.NordaRex
{
    public enum PositouchMediaType
    {
        Amex = 2,
        Visa = 3,
        Mastercard = 4,
        Discover = 5,
        Other = 6,
        DinersClub = 7,
        JCB = 8,
        Debit = 9,
        Gift = 10,
        Loyalty = 20,
        AirMiles = 50,
        Disney = 60,
        Outback = 70,
        Unknown = 99,
    }
}
