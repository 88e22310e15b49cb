/*
 * Holds the card data, flags and items for one request as a serializable object, with no logic
 * beyond IsToken.
 */
using System;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
    [Serializable]
    public class TokenData
    {
        public string RequestId { get; set; }

        public bool UseDcc { get; set; }

        public bool Void { get; set; }

        public string Url { get; set; }

        public string CardNumber
        {
            get;
            set;
        }

        public string ExpiryDate { get; set; }

        public string CvNumber { get; set; }

        public string ChipData { get; set; }

        public string SigData { get; set; }

        /// <summary>
        /// A value longer than 19 characters counts as a token, so a 16-digit card number gives
        /// false. A null CardNumber throws.
        /// </summary>
        public bool IsToken { get { return CardNumber.Length > 19; } }

        public Item[] Items { get; set; }
    }
}
