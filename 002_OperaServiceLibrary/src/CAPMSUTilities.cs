namespace OperaServiceLibrary { 
	using System;
	using System.Text.RegularExpressions;

	class CAPMSUtilities {
		public const string VERSION = "VER";
		public const string APPROVED_ERROR = "100";
		public const string POS_APPROVED_DECISION = "A";
		public const char MICROSTYPE_NUM = 'N';
		public const char MICROSTYPE_FLOAT = '$';
		public const char MICROSTYPE_STRING = 'A';
		private static readonly Regex NumberOnly = new Regex("-?[0-9]+-?");
		private static readonly Regex FloatOnly = new Regex("-?[0-9]+\\.[0-9]+-?");

		//Parses the input string for the card number portion of
		//the swiped data
		public static string ExtractCardNumber(string trackdata) {

			if (trackdata == null || trackdata.Length == 0)
				return null;

			int idxEquals = trackdata.IndexOf('=');

			if (idxEquals < 0)
				return null;

			int startPos = 0;
			if (trackdata[0] == ';')
				startPos++;

			// A leading ';' sentinel is skipped: ";4111=2512" gives "4111". If '=' comes right
			// after the start, the result is an empty string.
			return trackdata.Substring(startPos, idxEquals - startPos);
		}
        public static string ExtractLast4CharactersFromAString(string cardNumber){
            if (cardNumber == null || cardNumber.Length <= 4){
                return cardNumber;
            }
            return cardNumber.Substring(cardNumber.Length - 4);
        }
		
		//Parses the input string for the Expdate portion of the data
		//Expdate returns in MMYY
		public static string ExtractExpirationExpMMYY(string track2) {
			if (track2 == null || track2.Length == 0)
				return null;

			int idxEquals = track2.IndexOf('=');
			if (idxEquals < 0)
				return null;
			idxEquals++;

			// At least four characters must follow '=' for the date; otherwise the result is null.
			if (idxEquals + 4 > track2.Length)
				return null;

			string yy = track2.Substring(idxEquals, 2);
			string mm = track2.Substring(idxEquals + 2, 2);

			// The track holds the date as YYMM and it is swapped here: "=2512" gives "1225".
			return mm + yy;
		}

        /// <summary>
        /// Queries the transaction log for an existing transaction with the giving ID
        /// Returns the response if any. 
        /// </summary>
        public static WelsaLor.POSResponse GetExstingTransaction(InputBase ib, string ID, Request isl){
            WelsaLor.POSResponse response = null;
            try {
                var request = new WelsaLor.POSRequest{RequestType = WelsaLor.POSRequestType.Sale, RequestId = ID,
                    StoreId = isl.StoreId, TerminalId = isl.TerminalId, ClientEnvironment = isl.ClientEnvironment, MerchantReferenceCode = " ", ChargeAmount = 0, InvoiceNumber = "0"};
                response = ib.RunRequest(request);
            }
            catch {
            }
            return response;
        }

		public static bool IsVersionField(string field) {
			if (string.IsNullOrEmpty(field)) {
				return false;
			}
			if (field.Length < VERSION.Length) {
				return false;
			}
			return field.StartsWith(VERSION);
		}

		//See if this is really a token and NOT a card number. We return true if this is a Micros token
		public static bool IsMicrosTokenCardNumber(string number) {
			if (string.IsNullOrEmpty(number)) {
				return true;
			}
			// Null or empty input also counts as a token. Only a leading '0' separates a token
			// from a card number.
			if (number[0] == '0') {
				return true;
			}

			return false;
		}

		public static void ValidateMicroMessageField(string data, string typeAndSize, string fieldName) {
			if (!ValidateMicroMessageFieldReturnResult(data, typeAndSize)) {
				throw new Exception("Validation failed on field " + fieldName);
			}
		}

		public static bool ValidateMicroMessageFieldReturnResult(string data, string typeAndSize) {
			// Empty data always passes. Only the numeric and float types are pattern-checked, and
			// any other type passes.
			if (string.IsNullOrEmpty(data)) {
				return true;
			}

			char type = typeAndSize[0];
			if (type == CAPMSUtilities.MICROSTYPE_FLOAT) {
				if(!CAPMSUtilities.FloatOnly.Match(data).Success) {
					return false;
				}
			}

			if (type == CAPMSUtilities.MICROSTYPE_NUM) {
				if (!CAPMSUtilities.NumberOnly.Match(data).Success) {
					return false;
				}
			}

			return true;
		}

	}
}
