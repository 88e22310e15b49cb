/*
 * Turns a framed raw POS message into a typed request object and turns that request's result back
 * into a framed reply. MakeRequest strips everything up to the 0x02 byte, splits the body on 0x1C,
 * 0x03 and 0x04, and matches the first field's name against the static selector table. A matched
 * entry either parses the fields through its own delegate or builds XML from a field-name list and
 * deserializes it. The caller then runs ProcessMessage, which sends a POSRequest through
 * InputBase.RunRequest and formats the reply, closing it with TerminateReponse. The selectors, the
 * ping text and the batch state are all set up once in the static constructor.
 */
using WelsaLor;
using WelsaLor.Utilities;
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml.Serialization;

namespace OperaServiceLibrary
{
	#region Request

	// The request we got.  Put it in the request list.  Request are trivially
	// derived from the message classes, with the additional information the
	// envelop provides.  We may have lost data on the stream parse, and may
	// need to make some estimates.  Also, clean up fields used during parse.
	// Deal with batch counting issues.
	// Etc.
	// Code has now migrated into the subclesses, because it is specific to
	// each message.

	// The base request just holds common functionality.
	public abstract class Request
	{
		/// <summary>
		/// Read once when the type is initialized, so a later change to the setting is not seen by
		/// a running process.
		/// </summary>
		protected static bool microsAcceptAllBatchRequests = ConfigurationManagerEx.GetBooleanSetting("microsAcceptAllBatchRequests", true);

		/// <summary>
		/// Each array lists, in wire order, the XML element names for one message; split field i
		/// becomes element i, so the order must match the order of the fields in the message.
		/// </summary>
		private static string [] islCCLookupFields = { "Type", "RevenueCenter", "CheckNumber",	"CheckOpenTime", "CheckSum" };
		private static string [] islPayFields = {"Type", "MerchantId",	"EntryMode", "Track2Data", "Track1Name", "MaskedCardNumber", "ExpMonthYear", "IssueNumber", "FloorLimitString", "OriginalAmount", "Options", "MicrosCheckRefId", "TransDate", "TransTime", "CardType", "TransType", "EmployeeId", "RevenueCenterNumber", "TipAmount",	"TaxAmount", "CheckNumber", "QRSeq", "OrigAuthAmount", "EMsrDataBlock", "CashBackAmount", "RequestID", "CheckOpenTime", "JsToken","CheckSum"	};
		private static string [] caReqFields = {"Type", "SecondarySequenceNumber",	"Version", "MerchantId", "CardInfoFormat", "G2", "G3", "CardNumber", "ExpiryDate", "G3", "G4", "Amount", "RevenueCenter", "CheckNumber", "AuthDate", "AuthTime", "RfidTransaction", "RfidCapable", "TaxAmount", "PartialAuthEnabled", "G4", "G5", "G6", "G7", "G8", "G9", "G10", "CheckSum" };
		private static string [] caReqFields1 = { "Type", "Version",	"MerchantId", "CardInfoFormat", "G1", "G2", "CardNumber", "ExpiryDate", "G3", "G4", "Amount", "RevenueCenter", "CheckNumber", "AuthDate", "AuthTime", "RfidTransaction", "RfidCapable", "TaxAmount", "PartialAuthEnabled", "G4", "CheckSum"	};
		private static string [] rvReqFields = {"Type", "SeqNo2",	"Version", "MerchantId", "ManPan", "ManExpiryDate", "IssueNumber", "Amount", "RevenueCenter", "CheckNumber", "AuthDate", "AuthTime", "DiscretionaryData", "TokenIndicator", "CardNumber", "CheckSum"	};
		private static string [] boReqFields = { "Type", "Garb1", "CheckSum" };

		/// <summary>
		/// For BX_REQ, MakeXmlRequest skips eight names after NumAuths when it is 0 and four when
		/// it is 1, so the Auth1 and Auth2 groups that are not sent do not shift the names of later
		/// fields.
		/// </summary>
		private static string [] bxReqFields = { "Type", "Version", "MerchantId", "RevenueCenter", "TransactionType", "CardInfoFormat", "Track2", "GuestName", "ManPan", "ManExpiryDate", "IssueNumber", "StartDate", "Amount", "TipAmount", "PaymentDate", "PaymentTime", "NumAuths", "Auth1Type", "Auth1Code", "Auth1Amount", "Auth1DiscretionaryData", "Auth2Type", "Auth2Code", "Auth2Amount", "Auth2DiscretionaryData", "G30", "Employee", "RevenueCenterNumber", "RfidIndicator", "GuestCheck", "Token", "StreetAddress", "ZipCode", "G1", "CardNumber", "G1", "G2", "G3", "G4", "CheckSum"	};
		private static string [] bxReqFields1 = { "Type", "MerchantId",	"G3", "G4", "G5", "G6", "G7", "ManPan",	"ManExpiryDate", "G10", "G11", "Amount", "G13", "G14", "G15", "G16", "G17", "Auth2Code", "G19", "G20", "G21", "G22", "G23", "G24", "GuestCheck",	"G26", "G27", "G28", "G29", "CheckSum"	};

		private static string [] bcReqFields = { "Type", "G1", "CheckSum" };
		private static string [] biReqFields = { "Type", "G1", "CheckSum" };

		private static string [] traceFields = { "Type", "Message", "CheckSum" };
		private static string [] putTableInfoFields = { "Type", "MerchantId", "RevenueCenter", "ClerkId", "CheckNumber", "TableId", "NumChecks", "TotalAmount", "TaxAmount", "CheckSum" };
		private static string [] getCheckInfoFields = { "Type", "MerchantId", "RevenueCenter", "CheckNumber", "TableId", "CheckSum" };
		private static string[] islFollowupFields = { "Type", "MerchantId", "RequestId", "EmsrData", "SigData","JsToken", "CheckSum" };
		
		private static string[] islDccRate = { "Type", "MerchantId","CardBin", "TransactionAmount", "CheckSum" };

		/// <summary>
		/// Searched in list order by MakeRequest; the first entry whose name matches handles the
		/// message.
		/// </summary>
		private static List<IslSelector> selectors; // pseudo const; see static Request()

		/// <summary>
		/// Placeholder text placed between reply fields; replies are passed through Ascii.ToBinary
		/// in TerminateReponse before they are sent.
		/// </summary>
		public const string FS = "<FS>";

		// These expiry dates are from actual working requests.
		// The gateway uses expiry date to set trans_type.  z0838 = sale.
		protected const string CaptureExpiryDate = "0838"; 
		protected const string PassThruExpiryDate = "1038"; 
		protected const string ReturnExpiryDate = "0938"; 

		/// <summary>
		/// MakeRequest compares the whole raw message with this text before doing any parsing.
		/// </summary>
		protected static string PingRequest;

		// per-batch state
		internal static IslBatchState batchState;

		// The xml form of the message.
		[XmlIgnore]
		public string RawRequest { get; set; }

		public string Type { get; set; }  // NSGeneric.  Actual request type is 
		// Type.SubString(0,2).  Type.SubString(3,5)==sequence number.

		public string CheckSum { get; set; }  // Don't need this.

		/// <summary>
		/// Returns the text before the first space in Type, e.g. "12" for "12 RV_REQ"; Type must
		/// already be set.
		/// </summary>
		public string SequenceNumber // These are separated by spaces.
		{get {return Type.Split(' ')[0]; }}

		// Some may be in IslPostAuthDataRequest.
		public string ClientEnvironment // WRONG. 256 MIN
		{ get { return "Freeway Simphony 2.X Interface " + 
		AssemblyInfo.Version.ToString(); } }
		public string Version { get; set; } // Like 5.4.  Ignore minor versions.

		public string G1 { get; set; } // POS Transaction Number, as given by Micro's, sent to Gateway.
		public string G2 { get; set; }
		public string G3 { get; set; }
		public string G4 { get; set; }
		public string G5 { get; set; }
		public string G6 { get; set; }
		public string G7 { get; set; }
		public string G8 { get; set; }
		public string G9 { get; set; }
		public string G10 { get; set; }
		public string G11 { get; set; }
		public string G12 { get; set; }
		public string G13 { get; set; }
		public string G14 { get; set; }
		public string G15 { get; set; }
		public string G16 { get; set; }
		public string G17 { get; set; }
		public string G18 { get; set; }
		public string G19 { get; set; }
		public string G20 { get; set; }
		public string G21 { get; set; }
		public string G22 { get; set; }
		public string G23 { get; set; }
		public string G24 { get; set; }
		public string G25 { get; set; }
		public string G26 { get; set; }
		public string G27 { get; set; }
		public string G28 { get; set; }
		public string G29 { get; set; }
		public string G30 { get; set; }
		public string G31 { get; set; }

		public string MerchantId { get; set; }
		/// <summary>
		/// Expects MerchantId in the form store+terminal; "123+7" gives "123".
		/// </summary>
		public string StoreId {get{ return MerchantId.Split('+')[0];}}
		/// <summary>
		/// Returns the part after the first '+', so "123+7" gives "7".
		/// </summary>
		public string TerminalId {get{return MerchantId.Split('+')[1];}}

		public abstract string ProcessMessage(InputBase ib);

		/// <summary>
		/// Returns a shallow copy with no field changed; DoIt logs what this returns, so a subclass
		/// holding card data has to override it to mask those fields.
		/// </summary>
		public virtual Request MaskedCloneForLog()
		{
			return (Request)MemberwiseClone();
		}

		/// <summary>
		/// Sums the character codes from just after the first 0x01 up to and including the next
		/// 0x03, keeps the low 16 bits and formats them as four uppercase hex digits. Example:
		/// "\x01AB\x03" gives 65+66+3 = 134, returned as "0086". The text must contain 0x01 and a
		/// later 0x03, or the scan runs past the end.
		/// </summary>
		public static string MakeCheckSum(string req)
		{
			int sum = 0;
			int i = 0;
			while (req[i] != 0x01)
				i++;
			i++;
			while(req[i] != 0x03)
				sum += req[i++];
			// The closing 0x03 is part of the sum.
			sum += req[i];
			sum &= 0xFFFF;

			//ISL sends lower case "a" - "f", this function will 
			//toUpper() the result to compare with theirs.
			return sum.ToString("X4");
		}

		/// <summary>
		/// Reply body: a literal 1, then the count and the total from the batch state shared by the
		/// whole process, each followed by FS.
		/// </summary>
		public string BatchInquiry()
		{
			String message = "";
			message += "1"+FS;
			message += batchState.count + FS;
			message += batchState.total.ToString() + FS;
			return message;
		}

		public string MakeCheckSum()
		{
			return MakeCheckSum(RawRequest);
		}

		/// <summary>
		/// Returns the text that starts at index 1 and stops 17 characters before the first 0x02;
		/// with 0x02 at index 25 this gives the 8 characters at indexes 1 through 8.
		/// </summary>
		public string GetRegisterNumber()
		{
			int n = RawRequest.IndexOf((char)0x02);
			int m = n - 17;
			return RawRequest.Substring(1, m);
		}

		// Masked card number includes trans and reg ids for logging.
		// These are not customer sensitive cardnumbers; they're masked.
		// The formatting here is hard coded for the Gateway (and WAGL).
		public string ToCardNumber(string maskedNumber,
			string transactionId, int options)
		{
			// Keeps only the low two bits of options as one digit from '0' to '3'; options 6 gives
			// '2'.
			int ch = '0' + (options & 0x03);
			// First two characters of the mask, the option digit, the transaction id, then the
			// four characters at index 12; a 9-character id gives 16 characters in the layout that
			// FromCardNumber reads back.
			return maskedNumber.Substring(0, 2) + (char)ch +
				transactionId + maskedNumber.Substring(12, 4);
		}

		public void FromCardNumber(string cardNumber,
			out string maskedNumber, out int options, out string transactionId)
		{
			// Inverse of ToCardNumber: rebuilds a 16-character mask with ten X's, reads the option
			// digit at index 2 and a 9-character id at index 3, so the input must be at least 16
			// characters long.
			maskedNumber = cardNumber.Substring(0, 2) + "XXXXXXXXXX" +
				cardNumber.Substring(12, 4);
			options = Convert.ToInt32(cardNumber.Substring(2, 1));
			transactionId = cardNumber.Substring(3, 9);
		}


		// Above this are the mislabeled request-handling functions.
		// Below this are the real message methods.
		// A double smiley says this function is too specific here.
		protected string GetHeader()
		{
			// Echoes the request's framing: everything before the first 0x02, then the "[STX]"
			// tag, plus "[FS]" when the body begins with 0x1C.
			String [] s = RawRequest.Split((char)0x02);
			string header = s[0] + "[STX]";
			if(s[1][0]==0x1c) header += "[FS]";
			return header;
		}

		protected static string TerminateReponse(string response)
		{
			// Converts to binary first so that the checksum covers the bytes actually sent, then
			// appends 0x03, the checksum and 0x04; MakeCheckSum needs a 0x01 in the text, which
			// normally comes from the echoed header.
			response = Ascii.ToBinary(response);
			response += (char)0x03;
			response += MakeCheckSum(response);
			response += (char)0x04;
			return response;
		}

		// The base implementation is common to all message types.
		// (Put here, but may have to factor off the common calls.)
		// Verify the sum
		// Log the request(s)
		// Invoke the response

		// Component of response message.
		protected static string ResponseStatus(POSResponse prsp) // This used to mean something.
		{
			//1 - APPROVED, 2 - FAILED - CARD DECLINED, 3 - FAILED - SYSTEM ERROR
			return prsp.Decision == "A" ? "1" :
				prsp.ErrorCode != "201" ? "2" : "3";
		}

		/// <summary>
		/// Uses the response's message when it is set, otherwise the decision and the error code
		/// joined by a space.
		/// </summary>
		protected static string Message(POSResponse prsp)
		{ // Historically, this has been the 3char code, not the '154 Are You..."
		// str with filthy language.
			return prsp.Message != null ? prsp.Message : prsp.Decision + " " + prsp.ErrorCode;
		}

		// Authorization parameters.  Encodes data within the static fields.
		protected static string MakeUserData(string jsToken,
			string expMonthYear,
			string revenueCenter, string checkOpenTime,
			string checkNumber, int options)
		{
			// Joins the six values with '-' in a fixed order, so a value that itself contains '-'
			// shifts the positions seen by any code that splits the result.
			return jsToken + "-" + expMonthYear + "-" +
				revenueCenter + "-"  + checkOpenTime + "-" + checkNumber+
				"-" + options.ToString();
		}

		protected static string MakeReferenceCode(string jsToken,
			string revenueCenter,
			string checkNumber, string merchantId)
		{
			// Layout is token-rvc-check-merchant; LookupReferenceCode(string) splits this back
			// into four parts.
			return jsToken + "-" + revenueCenter + "-" +
				checkNumber + "-" + merchantId;
		}

		protected static string LookupReferenceCode(string refCode)
		{
			// Needs at least four '-'-separated parts; the fourth part is passed on as storeId.
			string[] info = refCode.Split('-');
			return LookupReferenceCode(info[0],info[1],info[2],info[3]);
		}

		protected static string LookupReferenceCode(string jsToken,
			string revenueCenter,
			string checkNumber, string storeId)
		{
			int n = jsToken.Length - 4;
			// When an rvc is given and the token is all zeros except its last four characters,
			// returns a pattern wrapped in % that matches on those four characters plus rvc, check
			// and store; e.g. "0000001234" gives "%1234-rvc-check-store%". Otherwise it returns
			// the token followed by %.
			if (revenueCenter!=null && jsToken.StartsWith(new string('0', n))) // lookup from CC lookup
				return "%" + jsToken.Substring(n) + "-" +
					revenueCenter + "-" + checkNumber + "-" + storeId + "%";
			else return jsToken + "%";
		}

		// Common to several messages.
		protected static string MakeReturnCode(ResponseBase prsp)
		{
			// Only decision "A" gives 1; anything else, null included, gives 2.
			return (prsp.Decision == "A" ? "1" : "2") + "[FS]";
		}

		/// <summary>
		/// A raw message that equals the ping text exactly returns a ping request at once.
		/// Otherwise the first field, minus its first three characters, picks the selector: "12
		/// RV_REQ" gives "RV_REQ".
		/// </summary>
		internal static Request MakeRequest(string rawReq, LogEntry log)
		{
			if (rawReq == PingRequest) return new IslPingRequest();
			string req = StringEx.SubstringFrom(rawReq, (char)0x02);
			// Drops a 0x1C that follows 0x02 directly, so element 0 is the type field.
			if (req[0] == 0x1c) req = req.Substring(1);
			// Splitting on 0x03 and 0x04 as well puts the checksum in its own element and leaves a
			// trailing element after 0x04; MakeXmlRequest stops at Length - 1 to skip that
			// element.
			string[] split = req.Split((char)0x1c, (char)0x03, (char)0x04);
			foreach (IslSelector selector in selectors)
			{
				if (split[0].Substring(3) == selector.name)
				{
					if (selector.UseXMLDeserialization)
					{
						string xml = MakeXmlRequest(selector, split);

						// Both paths set RawRequest afterwards because the checksum, header and
						// register-number helpers read it.
						Request deserialized = DeserializeRequest(selector.className, xml);
						deserialized.RawRequest = rawReq;
						return deserialized;
					}
					Request parsed = selector.parse(split, log);
					parsed.RawRequest = rawReq;
					return parsed;
				}
			}
			// Thrown when no selector name matches the message.
			throw new ArgumentException();
		}

		/// <summary>
		/// Writes one element per split field, named from the selector's list at the same position,
		/// with the value converted from binary and XML-escaped; the root element carries the class
		/// name so the deserializer maps elements onto properties.
		/// </summary>
		private static string MakeXmlRequest(IslSelector sel, string[] split)
		{
			string xmlReq = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";
			xmlReq += "<" + sel.className + ">\r\n";
			string[] fields = sel.fields;
			// A BX_REQ whose second field, or a CA_REQ whose third field, does not start with VER
			// uses the alternate list and is marked with VersionOne.
			if ((sel.name == "BX_REQ" && !split[1].StartsWith("VER")) ||
				(sel.name == "CA_REQ" && !split[2].StartsWith("VER")))
			{
				fields = sel.fields1;
				xmlReq += "  <VersionOne>true</VersionOne>\r\n";
			}
			// j counts names separately from i so that the BX_REQ skip can jump over names without
			// using up input fields.
			for (int i = 0, j = 0; i < split.Length - 1; i++, j++)
			{
				var asciifield = Ascii.FromBinary(split[i], EncodeMode.ESCAPE_NONE);
				xmlReq += string.Format("  <{0}>{1}</{0}>\r\n", fields[j], SecurityElement.Escape(asciifield));
				if (sel.name=="BX_REQ" && fields[j] == "NumAuths")
				{
					if (asciifield == "0")
						j += 8;
					else if (asciifield == "1")
						j += 4;
				}
			}
			xmlReq += "</" + sel.className + ">";
			return xmlReq;
		}

		/// <summary>
		/// Maps the selector's class name to a concrete type; any name not listed here throws, so
		/// each new selector that goes through XML needs its own case. The trace case ignores the
		/// XML and returns an empty request.
		/// </summary>
		private static Request DeserializeRequest(string className, string xml)
		{
			switch(className)
			{
				case "IslPay2Request":
					return Serialize.Deserialize<IslPay2Request>(xml, false);
				case "IslCaRequest":
					return Serialize.Deserialize<IslCaRequest>(xml, false);  
				case "IslRvRequest":
					return Serialize.Deserialize<IslRvRequest>(xml, false);
				case "IslBoRequest":
					return Serialize.Deserialize<IslBoRequest>(xml, false); // NSGeneric with one field.
				case "IslBxRequest":
					return Serialize.Deserialize<IslBxRequest>(xml, false);
				case "IslBiRequest":
					return Serialize.Deserialize<IslBiRequest>(xml, false); // NSGeneric with one field.
				case "IslBcRequest":
					return Serialize.Deserialize<IslBcRequest>(xml, false); // NSGeneric with one field.
				case "IslCcLookupRequest":
					return Serialize.Deserialize<IslCcLookupRequest>(xml, false); 
				case "IslTraceRequest":
					return new IslTraceRequest();
				case "IslFollowup":
					return Serialize.Deserialize<IslFollowup>(xml, false);
				case "DccRate":
					return Serialize.Deserialize<DccRate>(xml, false);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Runs once, before any static member is used; entries that set UseXMLDeserialization to
		/// false are handled by their parse delegate instead of a field list.
		/// </summary>
		static Request()
		{
			selectors = new List<IslSelector> {
				new IslSelector {
						name = "ISLPAY2",
						fields = islPayFields,
						className = "IslPay2Request"
					},
				new IslSelector {
						name = "CA_REQ",
						fields = caReqFields,
						fields1 = caReqFields1,        // bug 12451
						className = "IslCaRequest",
						UseXMLDeserialization = false,
						parse = IslCaRequest.Parse
					},
				new IslSelector {
						name = "RV_REQ",
						fields = rvReqFields,
						className = "IslRvRequest",
						UseXMLDeserialization = false,
						parse = IslRvRequest.Parse
					},
				new IslSelector {
						name = "BO_REQ",
						fields = boReqFields,
						className = "IslBoRequest"
					},
				new IslSelector {
						name = "BX_REQ",
						fields = bxReqFields,
						fields1 = bxReqFields1,           // bug 12451
						className = "IslBxRequest",
						UseXMLDeserialization = false,
						parse = IslBxRequest.Parse
					},
				new IslSelector {
						name = "BI_REQ",
						fields = biReqFields,
						className = "IslBiRequest"
					},
				new IslSelector {
						name = "BC_REQ",
						fields = bcReqFields,
						className = "IslBcRequest"
					},
				new IslSelector {
						name = "TRACE",
						fields = traceFields,
						className = "IslTraceRequest"
					},
				new IslSelector {
						name = "ISLCCLOOKUP",
						fields = islCCLookupFields,
						className = "IslCcLookupRequest"
					},
				new IslSelector {
						name = "ISLFOLLOWUP",
						fields = islFollowupFields,
						className = "IslFollowup"
					},
				new IslSelector {
						name = "DCCRATE",
						fields = islDccRate,
						className = "DccRate"
					},
				new IslSelector {
						name = "ISLFOLLOWUP2",
						className = typeof(ISLFOLLOWUP2).ToString(),
						UseXMLDeserialization = false,
						parse = ISLFOLLOWUP2.Parse
					},
				new IslSelector {
						name = "ISLPAY3",
						className = typeof(IslPay3Request).ToString(),
						UseXMLDeserialization = false,
						parse = IslPay3Request.Parse
					},
				new IslSelector {
						name = "CHQRPAY",
						className = typeof(Chqrpay).ToString(),
						UseXMLDeserialization = false,
						parse = Chqrpay.Parse
					},
				new IslSelector {
						name = "ISLTOR",
						className = typeof(ISLTor).ToString(),
						UseXMLDeserialization = false,
						parse = ISLTor.Parse
					}
			};

			// An incoming message has to equal this text exactly, spaces included, to be treated
			// as a ping.
			PingRequest = "\x01        0                \x02\x03\x04";
			// One batch state shared by every request in the process.
			batchState = new IslBatchState();
		}
	}
#endregion

	#region IslRvRequest
	/// <summary>
	/// Return or void request: Parse fills it from the split fields, then ProcessMessage sends a
	/// VoidRefund_Return POSRequest and writes an RV_RSP reply.
	/// </summary>
	public class IslRvRequest : Request
	{
		#region Properties
		// For mapping to Gateway 2 style request.
		public string SeqNo2 { get; set; }  // This is probably in a field already.
		public string ManPan { get; set; }
		public string ManExpiryDate { get; set; }
		public string IssueNumber { get; set; }
		public decimal Amount { get; set; }
		public string RevenueCenter { get; set; }
		public string CheckNumber { get; set; }
		public string AuthDate { get; set; }
		public string AuthTime { get; set; }
		public string DiscretionaryData { get; set; }
		public string TokenIndicator { get; set; }  // Length of token. Used where?  Pass through to ISL?
		public string Token { get; set; }         // No need to parse fullPan.
		public string CardNumber { get; set; }
		#endregion

		#region Methods
		public override string ProcessMessage(InputBase ib)
		{
			// DiscretionaryData is sent as the RequestId, and the reference code is built from the
			// token, rvc, check number and merchant id.
			POSRequest rq = new POSRequest // Serialize
			{
				RequestType = POSRequestType.VoidRefund_Return, 
				RequestId = DiscretionaryData,
				ClientEnvironment = ClientEnvironment,
				StoreId = MerchantId,
				MerchantReferenceCode = MakeReferenceCode(Token, RevenueCenter, CheckNumber, MerchantId),
				ChargeAmount = Amount
			};

			POSResponse prsp = ib.RunRequest(rq);
			string response = GetHeader();

			// Reply order: sequence number with the RV_RSP type, echoed SeqNo2 and Version,
			// status, decision text, message, request id, then the token twice.
			response += SequenceNumber + " RV_RSP" + FS;
			response += SeqNo2 + FS;
			response += Version + FS;
			response += ResponseStatus(prsp) + FS;
			// Approved replies carry "Approved"; any other reply gets Message(), which falls back
			// to the decision and error code.
			response += (prsp.Decision == "A" ? "Approved" : Message(prsp)) + FS;

			response += prsp.Message + FS;
			response += prsp.RequestId + FS;

			response += Token + FS;
			// The second copy of the token keeps only its last four characters, e.g. "12345678"
			// becomes "XXXX5678".
			StringBuilder sb = new StringBuilder(Token);
			for (int i = 0; i < sb.Length - 4; i++)
			{
					sb[i] = 'X';
			}
			response += sb.ToString();

			return TerminateReponse(response);
		}

		//
		// Parse one of these in
		public static Request Parse(string[] inputInformation, LogEntry log)
		{
			// Reads fields in wire order and returns early once a single element remains, so a
			// short message leaves the later fields unset instead of throwing.
			IslRvRequest rv = new IslRvRequest();
			int inputIndex = 0;

			rv.Type = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.SeqNo2 = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.Version = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.MerchantId = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.ManPan = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.ManExpiryDate = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.IssueNumber = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			int value;
			// Amount must be a whole number: "12.50" fails TryParse and leaves Amount at 0, while
			// the index still moves on.
			if (int.TryParse(inputInformation[inputIndex++], out value))
			{
				rv.Amount = (decimal)value;
			}
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.RevenueCenter = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.CheckNumber = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.AuthDate = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.AuthTime = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.DiscretionaryData = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			rv.TokenIndicator = inputInformation[inputIndex++];
			if (inputInformation.Length <= inputIndex + 1)
				return rv;
			// Token is the last field read; any element after it is ignored.
			rv.Token = inputInformation[inputIndex++];
			return rv;
		}
		#endregion
	}
	#endregion

	#region IslTraceRequest
	/// <summary>
	/// Returns an empty reply and sends no request to the gateway.
	/// </summary>
	public class IslTraceRequest : Request
	{
		public override string ProcessMessage(InputBase ib)
		{
			return "";
		}
	}
	#endregion
}
