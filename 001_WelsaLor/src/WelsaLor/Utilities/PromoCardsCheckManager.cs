using System;
using System.Linq;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Decides whether a card may pay for a purchase's promotional items.
    /// </summary>
    public class PromoCardsCheckManager
    {
        public static readonly PromoCardsCheckManager PromoCardsCheck = new PromoCardsCheckManager();

        /// <summary>
        /// Items with a discount flag ("Y") are promotional: they may only be paid with a card
        /// whose range binmap.txt lists with the card type "promo". Purchases without one are
        /// always allowed.
        /// </summary>
        public bool Allow(string pan, Item[] items)
        {
            if (items == null || !items.Any(i => string.Equals(i.discountFlag, "Y", StringComparison.OrdinalIgnoreCase)))
                return true;
            return pan != null && BinMapManager.GetBinMap("promo").LookupPrefix(pan).CardType != null;
        }
    }
}
