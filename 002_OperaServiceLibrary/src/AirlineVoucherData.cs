/*
 * Parses a slash-separated voucher string into card data and an expiry value, then rebuilds them
 * as a swipe-style string. Instances are created only through Parse, and a malformed voucher
 * raises InvalidAirlineVoucher.
 */
namespace OperaServiceLibrary {
	using System;

	public class InvalidAirlineVoucher : Exception 
    {
        public InvalidAirlineVoucher(string message) : base(message)
        {
        }
	}

    class AirlineVoucherData
    {
        private const char SEPARATOR = '/';
        private string _cardData;
        private string _expDate;

        private AirlineVoucherData(string voucherData)
        {
            // Fields after the second are ignored. For example, "M1MC4111/2512" gives card "4111"
            // and expiry "2512".
            string[] voucherElements = voucherData.Split(SEPARATOR); 
            if (voucherElements.Length < 2)
            {
                throw new InvalidAirlineVoucher("Invalid number of fields");
            }
			SetCardData(voucherElements[0]);
			_expDate	= voucherElements[1];
        }

		/// <summary>
		/// Wraps the fields in ';', '=' and '?', so that example yields ";4111=2512?".
		/// </summary>
		public string SwipeData 	{ get { return ";" + _cardData + "=" + _expDate + "?"; } }
		public string CardNumber 	{ get { return _cardData; } }
		public string ExpDate 		{ get { return _expDate; } }
		public string EntryMode 	{ get { return "swiped"; } }

		private void SetExpDate(string expDate) 
        {
			if (expDate.Length < 4) { throw new InvalidAirlineVoucher("Invalid expdate in voucher"); }
            _expDate = expDate.Substring(2,2) + expDate.Substring(0,2);
        }

		private void SetCardData(string rawCardData)
		{
			// The length check requires at least one character after the four-character prefix.
			if (rawCardData.StartsWith("M1MC") && rawCardData.Length >= 5) {
				_cardData = rawCardData.Substring(4);
			} else {
				throw new InvalidAirlineVoucher("Invalid card data in voucher");
			}
		}
        

        public static AirlineVoucherData Parse(string voucherData)
        {
            return new AirlineVoucherData(voucherData);
        }
	}
}
