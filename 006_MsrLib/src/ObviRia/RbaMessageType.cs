/*
 * Numeric RBA message type codes. The values are sparse, so 2, 5 and 9 have no member, and Unknown
 * is -1.
 */
namespace ObviRia
{
    internal enum RbaMessageType
    {
        Unknown = -1,
        Offline = 0,
        Online = 1,
        SessionKey = 3,
        PaymentType = 4,
        UnitData = 7,
        HealthStat = 8,
        HardReset = 10,
        Status = 11,
        InformationCard = 18,
        BinLookup = 19,
        ChipMessage = 33
    }
}
