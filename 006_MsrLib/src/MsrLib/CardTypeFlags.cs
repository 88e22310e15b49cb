namespace MsrLib
{
    using System;

    /// <summary>
    /// Provides flags representing settings or properties that
    /// apply across the payment device as a whole.
    /// </summary>
    [Flags]
    internal enum CardTypeFlags
    {
        /// <summary>
        /// None of the flags are set.
        /// </summary>
        None = 0,
        
        /// <summary>
        /// Set if the device should prompt the cardholder for a tip or
        /// gratuity amount, if applicable for the current transaction.
        /// </summary>
        PromptForTip = 0x0001,

        /// <summary>
        /// Set if the device should prompt the cardholder for a
        /// cash back amount, if applicable for the current transaction.
        /// </summary>
        PromptForCashback = 0x0002,

        /// <summary>
        /// 0x3F covers bits 0-5, including PromptForTip (0x01) and PromptForCashback (0x02).
        /// Setting Interac therefore makes HasFlag on both of those true.
        /// </summary>
        Interac = 0x003F,

        /// <summary>
        /// 0x40 and 0x80 lie outside Interac's bits, so these two flags stay independent of it.
        /// </summary>
        VisaFallbackMagic = 0x0040,

        LuhnCheck = 0x0080,
    }
}
