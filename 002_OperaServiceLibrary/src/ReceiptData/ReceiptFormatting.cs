/*
 * Turns a finished transaction's request and response into receipt text and stores it in the POS
 * response's ReceiptText. ReceiptUtil looks up issuer names and builds a ReceiptFormatter sized
 * from the POS request. In the US path, StructuredReceiptResponseFormatter.PopulateReceiptData
 * filters out cases that get no receipt, gathers the fields into a ReceiptData and hands it to
 * RenderReceiptData, which UsReceiptResponseFormatter implements. The Canada path works
 * separately: it fills a PaymentStateData and passes it to a nested builder that writes lines
 * through localized label tables. In both paths, state set while populating is read later while
 * rendering.
 */
using System;

using Atlas.Utilities;

using WelsaLor;
using WelsaLor.Utilities;
using WelsaLor.Hosts.Fcc;

using MsrLib;
using OperaServiceLibrary.SyroLix;

namespace OperaServiceLibrary.ReceiptData
{
	public static class ReceiptUtil
	{
		/// <summary>
		/// Picks the BIN map for the given card type, then returns the issuer name of the entry
		/// whose prefix matches the PAN.
		/// </summary>
		public static string GetIssuerName(IReceiptSettings receiptSettings, string freewayCardType, string pan, bool autoCreate)
		{
			BinMap issuerMap = receiptSettings.GetBinMap(freewayCardType);
			return issuerMap.LookupPrefix(pan).IssuerName;
		}

		/// <summary>
		/// Returns null when the card data string cannot be parsed; if the card entry field is
		/// absent, the card type falls back to "credit".
		/// </summary>
		public static String TryGetIssuerName(IReceiptSettings receiptSettings, String cardDataStr, String maskedCardNumber)
		{
			CardDataBlock cdb = CardDataBlock.Parse(cardDataStr);
			if (cdb != null)
			{
				String card = cdb[CardDataField.CardEntry] ?? "credit";
				String pan = maskedCardNumber;
				return GetIssuerName(receiptSettings, card, pan, true);
			}
			return null;
		}

		/// <summary>
		/// Defaults are margin 0, width 40 and "\n" line endings. The margin is added to the width
		/// and also passed as the left margin, so the usable width stays the requested width. For
		/// example, width 40 and margin 4 give SetPrintWidth(44, 4, 0): an effective width of 40,
		/// with each line prefixed by 4 spaces.
		/// </summary>
		public static ReceiptFormatter GetReceiptFormatter(POSRequest preq)
		{
			int margin = preq.ReceiptMargin ?? 0;
			int printWidth = preq.ReceiptWidth ?? 40;
			
			string eol = preq.ReceiptEol ?? "\n";
			ReceiptFormatter lrf = new ReceiptFormatter();
			lrf.EOL = eol;
			lrf.SetPrintWidth(printWidth + margin, margin, 0);
			return lrf;
		}
	}

	//
	// Responses From Host
	//

	/* 
	 * Collects the receipt data of a transaction and hands it to a subclass,
	 * which renders the receipt text.
	 */
	internal abstract class StructuredReceiptResponseFormatter : IReceiptResponseFormatter
	{
		/// <summary>
		/// The request and response objects are overwritten on every PopulateReceiptData call, and
		/// RenderReceiptData reads them back from here.
		/// </summary>
		protected readonly IReceiptSettings _receiptSettings;
		protected POSResponse  _prsp;
		protected POSRequest   _preq;
		protected TransactionRequest  _treq;
		protected TransactionResponse _trsp;

		/// <summary>
		/// True only when the decision is "A". The US renderer may clear _needSignatureLine after
		/// it has been computed.
		/// </summary>
		protected bool _wasApproved;
		protected bool _needSignatureLine;

		private CardDataBlock _cdb;
		private ChipData _chipData;

		protected CardDataBlock CardDataBlock
		{
			get { return _cdb; }
		}

		protected ChipData ChipData
		{
			get { return _chipData; }
		}

	    /// <summary>
	    /// Transaction type names, printed in the receipt banner and after "EMV " in the chip
	    /// section.
	    /// </summary>
	    protected const string TransTypeId_Authorization = "AUTHORIZATION";
	    protected const string TransTypeId_Purchase = "PURCHASE";
	    protected const string TransTypeId_Return = "RETURN";
	    protected const string TransTypeId_Cashout = "CASHOUT";
	    protected const string TransTypeId_Activate = "ACTIVATE";
	    protected const string TransTypeId_Deactivate = "DEACTIVATE";
	    protected const string TransTypeId_Reload = "RELOAD";
	    protected const string TransTypeId_Issue = "ISSUE";
	    protected const string TransTypeId_Inquiry = "INQUIRY";
	    protected const string TransTypeId_Payment = "PAYMENT";

		protected abstract void RenderReceiptData(ReceiptData rd);

		protected StructuredReceiptResponseFormatter(IReceiptSettings settings)
		{
			_receiptSettings = settings;
		}

		/// <summary>
		/// Stores the four objects first, so even early returns leave them set. It then chooses a
		/// transaction name, decides whether a receipt is due, and builds the ReceiptData passed to
		/// RenderReceiptData.
		/// </summary>
		public void PopulateReceiptData(POSRequest preq, POSResponse prsp, TransactionRequest treq, TransactionResponse trsp)
		{
            _prsp = prsp;
            _preq = preq;
            _treq = treq;
            _trsp = trsp;
            // Signature capture requests produce no receipt.
            if (treq.GetSignature)
                return;

			string trxName;

			// Unlisted transaction types return without a receipt. A sale in AuthOnly mode is
			// labelled AUTHORIZATION instead of PURCHASE.
			switch (treq.TransactionType)
			{
				case TransactionType.Sale:
					if (treq.TransactionMode == TransactionMode.AuthOnly)
					{
						trxName = TransTypeId_Authorization;
					}
					else
					{
						trxName = TransTypeId_Purchase;
					}
					break;
				case TransactionType.Credit:
					trxName = TransTypeId_Return;
					break;
				case TransactionType.GiftActivate:
					trxName = TransTypeId_Activate;
					break;
				case TransactionType.GiftReload:
					trxName = TransTypeId_Reload;
					break;
				case TransactionType.GiftIssue:
					trxName = TransTypeId_Issue;
					break;
				case TransactionType.GiftCashout:
					trxName = TransTypeId_Cashout;
					break;
				case TransactionType.GiftInquiry:
					trxName = TransTypeId_Inquiry;
					break;
				case TransactionType.IProcurePaymentCheck:
					trxName = TransTypeId_Payment;
					break;
				default:
					return;
			}
			// Decision is read through ResponseBase; "A" is the only value treated as approved.
			_wasApproved = (((ResponseBase)_prsp).Decision == "A");

			// When parsing fails, an empty block is used so the field lookups below still run.
			CardDataBlock cdb = CardDataBlock.Parse(trsp.CardData) ?? new CardDataBlock();
			// Skips the receipt for a declined non-gift transaction whose host sent a receipt
			// message, unless it is a chip decline or error code "201". For example, a declined
			// credit sale with a message and error "05" gets no receipt.
			if ((treq.CardType != "gc") && (cdb[CardDataField.CardEntry] != "gc")
				&& trsp.ReceiptMessage != null && _wasApproved==false && 
				trsp.ChipDecline == false && ((ResponseBase)prsp).ErrorCode != "201")
            {
                return;
            }
			// A signature line needs all three: the response requires one, the settings enable it,
			// and the transaction is approved.
			_needSignatureLine = prsp.SignatureRequired == true 
                && _receiptSettings.PrintSignatureLine
                && ((ResponseBase)prsp).Decision == "A";

			// The parsed block is kept in a field so subclasses can reach it through
			// CardDataBlock.
			this._cdb = CardDataBlock.Parse(trsp.CardData) ?? new CardDataBlock();

            CardDataBlock cdb2;
            string cardType;
            string maskedCardNumber;
            string issuerName;
			ReceiptData rd;


			cdb2 = this._cdb;
			this._chipData = trsp.ReceiptChipData;

			// A missing card entry field falls back to "credit" for the BIN map choice.
			cardType = cdb2[CardDataField.CardEntry] ?? "credit";
			maskedCardNumber = trsp.MaskedCardNumber;
			issuerName = ReceiptUtil.GetIssuerName(_receiptSettings, cardType, maskedCardNumber,true);

			rd = new ReceiptData();
			rd.CardType = issuerName;
			// Gift numbers already masked with 'X' only have their mask character swapped to '*'.
			// All other numbers go through MaskUtil.
			if (issuerName == "GIFT" && maskedCardNumber.Contains("X"))
			{
				rd.MaskedCard = maskedCardNumber.Replace('X', '*');
			}
			else
			{
				rd.MaskedCard = MaskUtil.GetMaskedPan(maskedCardNumber, '*', 0, 4);

			}
			// A gift card request with no entry mode leaves FreewayCardEntry null, and the
			// renderer then omits the Card Entry line. Otherwise a missing mode defaults to
			// "swiped".
			if (preq.CardType == "gc" && trsp.EntryMode == null)
			{
				rd.FreewayCardEntry = null;
			}
			else
			{
				rd.FreewayCardEntry = trsp.EntryMode ?? "swiped";
			}
			// "B" and "T" select the two swipe fallback modes. Anything else, including a missing
			// indicator, means no fallback.
			switch (cdb2[CardDataField.FallbackIndicator] ?? "")
			{
				case "B": rd.FallbackMode = FallbackMode.SwipePlusManualBin; break;
				case "T": rd.FallbackMode = FallbackMode.SwipePlusManualPan; break;
				default: rd.FallbackMode = FallbackMode.NoFallback; break;
			}
			rd.TransType = trxName;
			// A placeholder is printed when the host returned no approval code.
			rd.ApprovalCode = trsp.ApprovalCode ?? "******";

			// Formatted with the current culture's currency format. It stays unset when the host
			// gave no balance.
			if (trsp.AccountBalance.HasValue) rd.AccountBalance = trsp.AccountBalance.Value.ToString("C");
			rd.PrintPinVerified = prsp.PinVerified.Value;
            // Unlike _needSignatureLine, this also requires that a captured signature is present.
            rd.PrintSignatureLine = prsp.SignatureRequired.Value && trsp.Signature != null;
			rd.PrintEmvData = _chipData != null;
			rd.IsChipDecline = trsp.ChipDecline;
			rd.ChipData = this.ChipData;
			rd.TACDefault = trsp.TACDefault;
			rd.TACDenial = trsp.TACDenial;
			rd.TACOnline = trsp.TACOnline;

			String currency = _receiptSettings.MerchantCurrencyCode;
			
			/* An approved gift card inquiry carries no amounts; the total is left empty
			 * instead of showing a zero amount.
			 */
			String totalStr;
			if (_wasApproved && trsp.ApprovedAmount == 0 && treq.TransactionAmount == 0) //for inquiry
			{
				totalStr = String.Empty;
			}
			else
			{
				// Approved transactions show the approved amount, others the requested one. A
				// request of 20 approved for 15 shows 15.00 in the culture's currency format.
				totalStr = (_wasApproved ? trsp.ApprovedAmount : treq.TransactionAmount).ToString("C");
			}

			rd.TransactionTotalCurrency = currency;
			rd.TransactionTotal = totalStr;
			rd.ReceiptMessage = trsp.ReceiptMessage;

			RenderReceiptData(rd);
		}
	}

	/// <summary>
	/// Writes the US receipt layout into a fresh formatter and stores the result on the POS
	/// response.
	/// </summary>
	internal class UsReceiptResponseFormatter : StructuredReceiptResponseFormatter
	{
		public UsReceiptResponseFormatter(IReceiptSettings settings)
			: base(settings)
		{
		}

		/// <summary>
		/// A null entry mode is treated as "swiped", where the fallback mode picks one of three
		/// labels. Unknown codes are printed exactly as received.
		/// </summary>
		private static string GetCardEntryString(ReceiptData rd)
		{
			switch (rd.FreewayCardEntry ?? "swiped")
			{
				case "swiped":
					switch (rd.FallbackMode)
					{
						case FallbackMode.SwipePlusManualBin:
							return "FALLBACK-B SWIPED";
						case FallbackMode.SwipePlusManualPan:
							return "FALLBACK-T SWIPED";
						default:
							return "SWIPED";
					}
				case "icc":
					return "CHIP";
				case "ricc":
					return "NFC CHIP";
				case "rfid":
					return "NFC TRACK2";
				case "keyed":
					return "MANUAL";
				default:
					return rd.FreewayCardEntry;
			}
		}

		/// <summary>
		/// Prints every decline tag with its value, then the three TAC values, between dash rules.
		/// Labels are lowercase hex, so 0x9F27 becomes "tag 9f27". A missing value prints as an
		/// empty column.
		/// </summary>
		private void PrintEmvDeclineData(ReceiptFormatter rf, ReceiptData rd)
		{
			ChipData chipData = rd.ChipData;

			rf.WriteDashRule();
			rf.WriteLine(null, "EMV Offline Data", null);
			// "tag 9f27:" is 9 characters, so offset 13 lines the values up in one column.
			rf.SetCol2Offset(13);
			foreach (int tag in __emv_decline_tags)
			{
				string label = "tag " + tag.ToString("x");
				string value = chipData.GetPrintableValue(tag) ?? "";
				rf.Write2Col(label, value);
			}
			rf.Write2Col("TAC Default", rd.TACDefault);
			rf.Write2Col("TAC Denial", rd.TACDenial);
			rf.Write2Col("TAC Online", rd.TACOnline);
			rf.WriteDashRule();
			rf.WriteBlankLine();
		}

		/// <summary>
		/// The chip section relies on rd.ChipData being set, which PopulateReceiptData ensures by
		/// tying PrintEmvData to it. Mode shows "Card" for a chip decline and "Issuer" otherwise.
		/// </summary>
		private void PrintEmvReceiptData(ReceiptFormatter rf, ReceiptData rd)
		{
			rf.WriteLine("******", "EMV " + rd.TransType, "******");
			rf.WriteLine("App Label:", null, rd.ChipData.GetPrintableValue(0x50));
			rf.WriteLine("Mode:", null, rd.IsChipDecline ? "Card" : "Issuer");
			rf.SetCol2Offset(5);
			// Labels and tags are paired by index, so both arrays must keep the same length and
			// order.
			for (int i = 0; i < __emv_common_labels.Length; i++)
			{
				string label = __emv_common_labels[i];
				int tag = __emv_common_tags[i];
				string value = rd.ChipData.GetPrintableValue(tag)?.ToUpper() ?? "";
				rf.Write2Col(label, value);
			}
			rf.WriteBlankLine();

			if (rd.IsChipDecline)
			{
				rf.WriteLine(null, "DECLINED", null);
				PrintEmvDeclineData(rf, rd);
			}
		}

		/// <summary>
		/// Printed only when dynamic currency conversion was elected. WriteKeyValue moves a value
		/// to its own line when key and value together exceed the effective width.
		/// </summary>
		private void PrintDccData(ReceiptFormatter rf)
		{
			if (!_trsp.DccElected)
				return;

			rf.WriteKeyValue("Exchange Rate", _trsp.ExchangeRate);
			rf.WriteLine(String.Format("Rate includes {0}% margin", _trsp.Margin), null, null);
			rf.WriteKeyValue("Transaction Currency", _trsp.ForeignCurrencyAlpha + " " + _trsp.ForeignAmount);
			rf.WriteBlankLine();

			string disclaimer = _trsp.DCCDisclaimer;
			WriteTextBlock(rf, disclaimer, true);
		}

		/// <summary>
		/// Breaks the text into lines that fit the effective width. Null or empty text writes
		/// nothing, not even the trailing blank line.
		/// </summary>
		private void WriteTextBlock(ReceiptFormatter rf, string text, bool blankLineAfter)
		{
			if (String.IsNullOrEmpty(text))
				return;

			foreach (string line in new LineBreaker(text, rf.EffectiveWidth))
			{
				rf.WriteLine(line, null, null);
			}

			if (blankLineAfter)
				rf.WriteBlankLine();
		}

		/// <summary>
		/// Prints the disclaimer, then "X " followed by underscores that fill the rest of the
		/// effective width.
		/// </summary>
		private void PrintSignatureLine(ReceiptFormatter rf)
		{
			string disclaimer = _receiptSettings.SignatureDisclaimer;
			WriteTextBlock(rf, disclaimer, true);
			rf.WriteSignatureLine(null);
			rf.WriteBlankLine();
		}

		/// <summary>
		/// Section order is banner, result, card details, PIN note, DCC block, host message lines,
		/// chip data, then signature.
		/// </summary>
		protected override void RenderReceiptData(ReceiptData rd)
		{
			ReceiptFormatter rf = ReceiptUtil.GetReceiptFormatter(_preq);

			// The test banner carries characters that must be escaped in XML.
			if (_receiptSettings.CertificationMode)
			{
				rf.WriteBanner('-', "XML PARSER TEST");
				rf.WriteLine(null, "< & >", null);
				rf.WriteBlankLine();
			}

			rf.WriteBanner('*', rd.TransType);
			if (_wasApproved)
			{
				rf.WriteLine(null, "APPROVED", null);
			}
			else if (((ResponseBase)_prsp).ErrorCode == "201")
			{
				rf.WriteLine(null, "CALL ISSUER", null);
				_needSignatureLine = false;
			}
			else
			{
				rf.WriteLine(null, "DECLINED", null);
			}
			rf.WriteBlankLine();

			// "Total:" is 6 characters, so 6 spaces put its value at column 12. "Approval Code:"
			// is already longer than 12, so PadTo still adds one space.
			rf.SetCol2Offset(12);
			// An empty total, as set for an approved inquiry, leaves out the Total line.
			if (rd.TransactionTotal != String.Empty)
				rf.Write2Col("Total", rd.TransactionTotal);
			rf.Write2Col("Card Type", rd.CardType);
			if (rd.FreewayCardEntry != null)
			{
				rf.Write2Col("Card Entry", GetCardEntryString(rd));
			}
			rf.Write2Col("Acct #", rd.MaskedCard);
			if (_wasApproved)
				rf.Write2Col("Approval Code", rd.ApprovalCode);
			// The balance line appears only when the issuer name is "GIFT".
			if (rd.CardType == "GIFT")
				rf.Write2Col("Account Balance", rd.AccountBalance);
			rf.WriteBlankLine();

			if (rd.PrintPinVerified)
			{
				rf.WriteLine(null, "PIN Verified", null);
				rf.WriteBlankLine();
			}

			PrintDccData(rf);

			if (!String.IsNullOrEmpty(rd.ReceiptMessage))
			{
				// The host message uses '|' as its line separator, and each part becomes one line.
				string[] lines = rd.ReceiptMessage.Split(new char[] { '|' });
				foreach (string line in lines)
				{
					rf.WriteLine(line, null, null);
				}
			}

			if (rd.PrintEmvData)
				PrintEmvReceiptData(rf, rd);

			if (_needSignatureLine)
				PrintSignatureLine(rf);

			_prsp.ReceiptText = rf.ToString();
		}

		/// <summary>
		/// Paired by index with __emv_common_tags.
		/// </summary>
		private static readonly string[] __emv_common_labels = new string[] { "AID", "TVR", "IAD", "TSI", "ARC" };

		private static readonly int[] __emv_common_tags = new int[] {
			0x84, // AID
			0x95, // TVR
			0x9F10, // IAD
			0x9B, // TSI
			0x8A, // ARC
		};

		/// <summary>
		/// Tags printed in this order in the decline block.
		/// </summary>
		private static readonly int[] __emv_decline_tags = new int[] {
			0x50,
			0x82,
			0x95,
			0x9A,
			0x9C,
			0x5F2A,
			0x5F34,
			0x9F02,
			0x9F03,
			0x9F07,
			0x9F0D,
			0x9F0E,
			0x9F0F,
			0x9F12,
			0x9F1A,
			0x9F26,
			0x9F27,
			0x9F34,
			0x9F36,
			0x9F37,
		};
	}

	/// <summary>
	/// Builds the Canada receipt from parsed card data and response fields through a label-table
	/// driven builder, instead of going through ReceiptData.
	/// </summary>
	public class GlobalEastCanadaReceiptResponseFormatter : IReceiptResponseFormatter
	{
		protected readonly IReceiptSettings _receiptSettings;

		private const string FccOfflineDecline = "3022";

		public GlobalEastCanadaReceiptResponseFormatter(IReceiptSettings settings)
		{
			_receiptSettings = settings;
		}

		public void PopulateReceiptData(POSRequest preq, POSResponse prsp, TransactionRequest treq, TransactionResponse trsp)
		{
			// Only approved transactions and chip declines get a receipt here.
			if (((ResponseBase)prsp).Decision != "A" && trsp.ChipDecline != true)
				return;

			CardDataBlock cdb = CardDataBlock.Parse(trsp.CardData) ?? new CardDataBlock();

			String card = cdb[CardDataField.CardEntry];

			PaymentStateData psd = new PaymentStateData();

			psd.Language = cdb[CardDataField.LanguageIndicator];
			// Debit cards switch on Interac mode, which adds the account type and sequence number
			// lines.
			psd.InteracMode = (card == "debit");
			psd.PaymentMode = (treq.TransactionType == TransactionType.Credit) 
				? PaymentMode.Return : PaymentMode.Sale;
			psd.CardType = card;
			psd.PosSeqNum = cdb[CardDataField.PosEntrySeqNum];
			// Casting to object forces a reference null check that ignores any == operator
			// ChipData may define.
			psd.ChipMode = ((object)trsp.ChipData) != null;
			psd.EntryMode = cdb[CardDataField.EntryMode];
			psd.AccountType = cdb[CardDataField.AccountType];
			psd.MaskedCardNumber = trsp.MaskedCardNumber;
			psd.MaskedLast4Stars = MaskUtil.GetMaskedPan(trsp.MaskedCardNumber, '*', 0, 4);
			psd.Captured = (treq.TransactionMode == TransactionMode.Capture);
			psd.FallbackCode = cdb[CardDataField.FallbackIndicator];
			psd.ApprovalCode = trsp.ApprovalCode;
			psd.TipAmount = trsp.TipAmount ?? 0;
			psd.CashBackAmount = trsp.CashBackAmount ?? 0;
            psd.OriginalAmount = treq.TransactionAmount;
			psd.ApprovedAmount = trsp.ApprovedAmount;
			// For example, a 10.00 purchase with 20.00 cash back and a 2.00 tip gives a total
			// requested of 32.00.
			psd.TotalRequestedAmount = psd.OriginalAmount + psd.CashBackAmount + psd.TipAmount;
			psd.HostControlData = cdb[CardDataField.BankControlPlane];
			psd.TerminalId = treq.TerminalId;
			psd.ReceiptChipData = trsp.ReceiptChipData;
			psd.ReceiptCheckNumber = treq.InvoiceNumber;

			// "A" maps to approved, "F" or the FccOfflineDecline error code to not completed, and
			// everything else to declined.
			if (((ResponseBase)prsp).Decision == "A")
				psd.FinalResult = MsrOperationResult.APPROVED;
			else if (((ResponseBase)prsp).Decision == "F" || ((ResponseBase)prsp).ErrorCode == FccOfflineDecline)
				psd.FinalResult = MsrOperationResult.TRANSACT_NOT_COMPLETED;
			else
				psd.FinalResult = MsrOperationResult.DECLINED;

			ReceiptFormatter lrf = ReceiptUtil.GetReceiptFormatter(preq);

			GlobalNorthReceiptDataBuilder rb = new GlobalNorthReceiptDataBuilder();
			rb.Build(_receiptSettings, psd, lrf);
			prsp.ReceiptText = lrf.ToString();
		}

		/// <summary>
		/// Tags printed in the offline data block of a not completed chip transaction.
		/// </summary>
		private static readonly int[] offlineTags = new int[] {
			0x50, // Application Label
			0x5A, // PAN
			0x82, // AIP
			0x8A, // ARC
			0x95, // TVR
			0x9A, // Transaction Date
			0x9C, // Transaction Type
			0x5F2A, // Transaction Currency Code
			0x5F34, // PAN Sequence Number
			0x9F02, // Amount Authorised
			0x9F03, // Amount Other
			0x9F10, // IAD
			0x9F12, // Application Preferred Name
			0x9F1A, // Terminal Country Code
			0x9F26, // Application Cryptogram
			0x9F27, // CID
			0x9F34, // CVM Results
			0x9F36, // ATC
		};

		/// <summary>
		/// Holds the values the builder reads. TransactionTime is taken when the object is created
		/// and gives the printed time and date.
		/// </summary>
		private class PaymentStateData
		{
			public string Language;
			public bool InteracMode;
			public PaymentMode PaymentMode;
			public string CardType;
			public string PosSeqNum;
			public bool ChipMode;
			public string EntryMode;
			public string AccountType;
			public string MaskedCardNumber;
			public string MaskedLast4Stars;
			public bool Captured;
			public string FallbackCode;
			public string ApprovalCode;
			public string IsoResponseCode;
			public decimal TipAmount;
			public decimal CashBackAmount;
			public decimal OriginalAmount;
			public decimal ApprovedAmount;
			public decimal TotalRequestedAmount;
			public string HostControlData;
			public string TerminalId;
			public MsrOperationResult FinalResult;
			public ChipData ReceiptChipData;
			public string ReceiptCheckNumber;
			public DateTime TransactionTime = DateTime.Now;
		}

		/// <summary>
		/// Builds the receipt text from the payment state data.
		/// </summary>
		private class GlobalNorthReceiptDataBuilder
		{
			/// <summary>
			/// Set by Build and used by the print helpers, so one Build call fills one formatter.
			/// </summary>
			private ReceiptFormatter rf;
			private LanguageTable inpind;
			private LanguageTable labels;
			private BinMap binmap;
			private string _currency;

			private void PrintBanner(string symbol, string labelKey)
			{
				rf.WriteBanner(symbol[0], labels[labelKey]);
			}

			/// <summary>
			/// Translates both the key and the value through the label table, while PrintKeyValue
			/// prints its value as given.
			/// </summary>
			private void PrintKeyEnum(string key, string enumValue)
			{
				rf.WriteKeyValue(labels[key], labels[enumValue]);
			}

			private void PrintKeyValue(string key, string textValue)
			{
				rf.WriteKeyValue(labels[key], textValue);
			}

			private void PrintKeyCurrency(string key, decimal value)
			{
				rf.WriteKeyValue(labels[key], _currency + " " + value.ToString("C"));
			}

			private void PrintLeftCenterRight(string left, string center, string right)
			{
				rf.WriteLine(left, center, right);
			}

			private void PrintLine()
			{
				rf.WriteBlankLine();
			}

			private static String TrimEnd(String s)
			{
				if (String.IsNullOrEmpty(s)) return s;
				return s.TrimEnd();
			}

			/// <summary>
			/// Loads the label and entry indicator tables for the card's language, works out the
			/// type and issuer text, then writes the header, amounts, chip fields, Interac fields,
			/// result line and, if needed, offline EMV data.
			/// </summary>
			public void Build(IReceiptSettings controller, PaymentStateData psd, ReceiptFormatter rf)
			{
				this.rf = rf;
				_currency = controller.MerchantCurrencyCode;

				binmap = controller.GetBinMap(psd.CardType);
				labels = controller.GetLanguageTable(psd.Language, "label");
				// A fallback indicator selects a separate table for the entry method text.
				if (psd.FallbackCode != null)
					inpind = controller.GetLanguageTable(psd.Language, "fallbackInputIndicator");
				else
					inpind = controller.GetLanguageTable(psd.Language, "inputIndicator");

				// A missing entry mode is looked up as "swiped".
				String inputInd = inpind[psd.EntryMode ?? "swiped"];

				String trxType;

				// The pre-auth label takes precedence over RETURN whenever the transaction is not
				// captured and the setting is on.
				if (!psd.Captured && controller.DisplayPreAuthTransType)
				{
					trxType = "PRE-AUTH";
				}
				else if (psd.PaymentMode == PaymentMode.Return)
					trxType = "RETURN";
				else
					trxType = "PURCHASE";

                // The BIN map name is used unless it is "UNKNOWN", in which case the card type (or
                // "credit") is used.
                String cardName = binmap.LookupPrefix(psd.MaskedCardNumber).IssuerName;

                string issuer;
                if (cardName != "UNKNOWN")
                    issuer = cardName;
                else
                    issuer = psd.CardType ?? "credit";

				ChipData gre = psd.ReceiptChipData;

				// A chip application label (tag 0x50) replaces the issuer, with trailing spaces
				// trimmed, except when the issuer is "DEBIT".
				if (gre != null)
				{
					String app = gre.GetPrintableValue(0x50);
					if (!String.IsNullOrEmpty(app) && issuer != "DEBIT")
						issuer = TrimEnd(app);
				}

				GlobalControlData gcd = GlobalControlData.Parse(psd.HostControlData);

				String isoResponseCode = psd.IsoResponseCode;
				// An empty response code is printed as "00".
				if (String.IsNullOrEmpty(isoResponseCode)) isoResponseCode = "00";

				PrintBanner("*", trxType);
				PrintLine();
				PrintKeyValue("TERMINAL ID", psd.TerminalId);
				if (!String.IsNullOrEmpty(psd.ReceiptCheckNumber))
					PrintKeyValue("CHECK #", psd.ReceiptCheckNumber);
			
				PrintKeyValue("TIME", psd.TransactionTime.ToString("HH:mm:ss"));
				PrintKeyValue("DATE", psd.TransactionTime.ToString("yyyy-MM-dd"));
				PrintKeyEnum("CARD TYPE", issuer);
				PrintKeyValue("CARD #", psd.MaskedLast4Stars);
				PrintKeyValue("ENTRY METHOD", inputInd);

				if (psd.FinalResult == MsrOperationResult.APPROVED)
				{
					PrintKeyValue("RESPONSE CODE", isoResponseCode);
					PrintKeyValue("AUTHOR", psd.ApprovalCode ?? "");
				}
				PrintLine();

				// AMOUNT DUE appears only when a tip or cash back makes it differ from the total.
				if (psd.TipAmount > 0 || psd.CashBackAmount > 0)
				{
					PrintKeyCurrency("AMOUNT DUE", psd.OriginalAmount);
				}

				if (psd.TipAmount > 0)
				{
					PrintKeyCurrency("TIP", psd.TipAmount);
				}

				if (psd.CashBackAmount > 0)
				{
					PrintKeyCurrency("CASH BACK", psd.CashBackAmount);
				}

				// The approved amount is used when positive; otherwise the total requested is
				// shown.
				if (psd.ApprovedAmount > 0)
					PrintKeyCurrency("TOTAL", psd.ApprovedAmount);
				else
					PrintKeyCurrency("TOTAL", psd.TotalRequestedAmount);
				PrintLine();

				if (gre != null)
				{
					String appLabel = gre.GetPrintableValue(0x9F12);
					if (!String.IsNullOrEmpty(appLabel))
						PrintKeyValue("APP LABEL", appLabel);
					PrintKeyValue("AID", gre.GetPrintableValue(0x84));
					PrintKeyValue("TVR", gre.GetPrintableValue(0x95));
					PrintKeyValue("TSI", gre.GetPrintableValue(0x9B));
				}

				if (psd.InteracMode)
				{
					String accountType;

					// Only "S" means savings; any other value, including none, prints checking.
					if (psd.AccountType == "S")
						accountType = "SAVINGS";
					else
						accountType = "CHECKING";

					PrintKeyEnum("ACCOUNT TYPE", accountType);
					PrintKeyValue("SEQUENCE NUMBER", psd.PosSeqNum);
				}

				PrintLine();

				String resultLine;
				switch (psd.FinalResult)
				{
					case MsrOperationResult.TRANSACT_NOT_COMPLETED:
						resultLine = "TRANSACT NOT COMPLETED";
						break;
					case MsrOperationResult.APPROVED:
						resultLine = "APPROVED - THANK YOU";
						break;
					case MsrOperationResult.DECLINED:
					default:
						resultLine = "DECLINED";
						break;
				}	

				// The response code goes on the left, the translated result in the centre and the
				// bank response code on the right.
				PrintLeftCenterRight(isoResponseCode, labels[resultLine], gcd.BankResponseCode);

				PrintLine();

				// Offline data is printed only for a not completed result that has chip data.
				// Labels are uppercase hex, such as "tag 9F27".
				if (psd.FinalResult == MsrOperationResult.TRANSACT_NOT_COMPLETED && psd.ReceiptChipData!=null)
				{
					ChipData emd = psd.ReceiptChipData;

					PrintBanner("-", null);
					PrintBanner(" ", "EMV Offline Data");

					foreach (int tag in GlobalEastCanadaReceiptResponseFormatter.offlineTags)
					{
						PrintKeyValue(String.Format("tag {0:X}", tag), TrimEnd(emd.GetPrintableValue(tag)));
					}
				}
			}

			/// <summary>
			/// Parses the host control string. "GPEH,05,123" gives bank response code "05" and new
			/// sequence number "123". Any other first field, or empty input, leaves both as empty
			/// strings.
			/// </summary>
			public class GlobalControlData
			{
				public String BankResponseCode = "";
				public String NewSequenceNumber = "";

				public static GlobalControlData Parse(String s)
				{
					GlobalControlData gcd = new GlobalControlData();

					if (String.IsNullOrEmpty(s)) return gcd;
					String[] split = s.Split(comma_array);

					switch (split[0])
					{
						case "GPEH":
							if (split.Length >= 2) gcd.BankResponseCode = split[1];
							if (split.Length >= 3) gcd.NewSequenceNumber = split[2];
							break;
					}
					return gcd;
				}

				private static readonly char[] comma_array = new char[] { ',' };
			}
		}
	}
}
