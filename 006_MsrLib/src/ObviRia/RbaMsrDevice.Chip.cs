/*
 * Drives the chip (EMV) and authorization side of a payment read on the PIN pad. HandleChipMessage
 * routes each 33.xx status or tag-data message to a handler. A 33.02 tag message can trigger a
 * 33.10 request for missing tags, whose reply is sent back through emv3310Reason. Got3302Data then
 * raises an optional CardRead event, applies DCC and extra chip parameters with 33.09, and sends
 * the amount with 04.0B. HandleAuthorize turns a 50.x request into an Authorize event, filling
 * track, encryption and PIN fields according to the device's encryption mode. Parsers, payment
 * state and the 04 wait flag are shared fields across these steps.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO.Ports;
using System.Xml.Serialization;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using MsrLib.Logging;

namespace ObviRia
{
	partial class RbaMsrDevice : MsrLib.MsrDeviceDriverBase, IRbaDevice
	{
		/// <summary>
		/// Returns true both when the read was already aborted and after the Authorize event is
		/// raised; otherwise it returns whatever AbortRead returns for the failing step.
		/// </summary>
		bool HandleAuthorize(string reply1)
		{
			if (CheckAborted("HandleAuthorize"))
				return true;

			MsrOperationEventFields flds = new MsrOperationEventFields();

			log.LogMessage(MsrLogLevel.Verbose, "Got Authorization Request (50.x)");

			// The serial number and transaction number are fixed-width slices of the 50.x reply (8
			// chars at 46, 4 chars at 55) and are kept in fields for use after this method
			// returns.
			last_auth_sernum = reply1.Substring(46,8);
			last_auth_transnum = reply1.Substring(55,4);
			log.LogMessage(MsrLogLevel.Debug1, "50.x PIN Pad Serial Number = [{0}] Transaction Number = [{1}]", last_auth_sernum, last_auth_transnum);

			char entrymode = reply1[60];
			log.LogMessage(MsrLogLevel.Verbose, "Entry mode code = {0}", entrymode);

			bool supports_iso02;
			// A null entry mode means the code at offset 60 is not recognised, and the read is
			// aborted before any further variables are requested from the device.
			flds.EntryMode = DecodeAuthorizeEntryMode(entrymode, out supports_iso02);
			if (flds.EntryMode==null) {
				return AbortRead("Unknown entry mode code '" + entrymode + "'");
			}

			flds.FallbackReason = _msrFallback;

			// Cashback is only fetched from the device when no earlier step has set it, for
			// example Handle04Response. The variable holds cents, so "150" becomes 1.50m.
			if (cashback_amt==null) {
				string cashbackText = GetVariable(RbaVar_CashBackAmount, DefaultTimeout);
				int cb = int.Parse(cashbackText, NumberStyles.Integer, CultureInfo.InvariantCulture);
				cashback_amt = ((decimal)cb)*0.01m;
			}
			flds.CashBackAmount = cashback_amt;

			// The part after offset 61 is split on field separators: element 0 is checked for
			// track 2 in SRED mode, element 1 carries PIN data and element 2 the amount in cents.
			string[] messageData = reply1.Substring(61).Split(FS_array);

			// The amount is stored in requested_auth_amount as well as on the event; "1234" gives
			// 12.34m.
			flds.TransactionAmount = requested_auth_amount = Decimal.Parse(messageData[2]) * 0.01m;

			flds.TipAmount = tip_amt;

			string track1_2 = messageData[1];
			// PIN data is only read when the field is longer than 3 chars: the block is the 16
			// chars at 7, and the KSN is the 20 chars at 23 when at least 43 chars are present.
			if (track1_2.Length>3) {
				string data = track1_2.Substring(7, 16);
				flds.PinBlock = data;

				if (track1_2.Length >= 43)
					flds.PinKsn = track1_2.Substring(23, 20);
			}

			// Retrieve the card type variable and map it to a card type name.
			string cardtype = GetVariable(RbaVar_PaymentType, DefaultTimeout);
			// The first character of the payment type variable is the card type code used for name
			// mapping and for signature-capture configuration.
			if (String.IsNullOrEmpty(cardtype))
				return AbortRead("Payment Type retrieval error");

			_selectedCardType = cardtype[0];
			flds.CardType = GetPaymentTypeName(_selectedCardType);

			log.LogMessage(MsrLogLevel.Verbose, "Mapped payment type ID '{0}' to Freeway card type '{1}'", cardtype, flds.CardType);

			if (_sigcapEnabled)
				GetCardsCatConfig(_selectedCardType);

			string mode = GetVariable(RbaVar_EncryptionStatus, DefaultTimeout);
			log.LogMessage(MsrLogLevel.Verbose, "Encryption mode is {0} ({1})", mode, DecodeEncryptionMode(mode) ?? "Unknown");

			//	Here we check for SRED.
			if (mode=="2") {
				// An empty first field means no track 2 was read; for entry modes 'H', 'h' and 'X'
				// that ends the read with ReadError, while other entry modes continue to SRED
				// parsing.
				if (messageData[0].Length==0) {
					// There's no track 2 available, so we *cannot* use this transaction.
					switch (entrymode) {
						case 'H':
						case 'h':
						case 'X':
							return AbortRead("OnGuard requires track 2 but only track1 was read", MsrOperationResult.ReadError);
					}
				}
				TeliumSredData tsd;
				try {
					// Parsing starts at offset 61 of the original reply, not at messageData. Any
					// exception is turned into a failed TeliumSredData so both kinds of failure
					// end in the same abort below.
					tsd = TeliumUtil.ParseTeliumSredData(new StringScanner(reply1, 61), flds, supports_iso02);
					SetSredMacData(_paymentState, tsd);
				} catch (Exception ex) {
					LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
					tsd = new TeliumSredData();
					tsd.errorMessage = ex.Message;
				}
				if (!tsd.Success) {
					return AbortRead("SRED parse failed: " + tsd.errorMessage);
				}

			} else if (mode=="9") {   // ClientEncryption, aka "set encryption both".
				// Tracks already captured in track1_read, track2_read or track3_read are reused;
				// the device is only queried when they are null, and a null reply is treated as a
				// timeout.
				flds.Track1Masked = track1_read ?? GetVariable(RbaVar_Track1, DefaultTimeout);
				if (flds.Track1Masked==null)
					return AbortRead("Track 1 retrieval timed out");
				flds.Track2Masked = track2_read ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (flds.Track2Masked==null)
					return AbortRead("Track 2 retrieval timed out");
				flds.TrackBothEncrypted = track3_read ?? GetVariable(RbaVar_Track3, DefaultTimeout);
				if (flds.TrackBothEncrypted==null)
					return AbortRead("Track 3 (encrypted track data) retrieval timed out");

				flds.MsrType = "ingenicorba";
				flds.TrackKsn = keyId;
				flds.Encrypted = true;
				flds.EncryptionMode = EncryptionMode.RSA;

			} else if (mode=="11") {
				flds.Track1Masked = track1_read ?? GetVariable(RbaVar_Track1, DefaultTimeout);
				if (flds.Track1Masked==null)
					return AbortRead("Track 1 retrieval timed out");
				flds.Track2Masked = track2_read ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (flds.Track2Masked==null)
					return AbortRead("Track 2 retrieval timed out");
				// Get track3 so we can get the ksn & other values
				string track3 = track3_read ?? GetVariable(RbaVar_Track3, DefaultTimeout);
				if (track3==null)
					return AbortRead("Track 3 (encrypted track data) retrieval timed out");

				// Track 3 is a colon-separated record: word 0 is used as the KSN and word 3 as the
				// encrypted track data. For "K:x:y:E" the KSN is "K" and the encrypted data is
				// "E".
				string[] track3words = track3.Split(':');
				flds.MsrType = "ingenicorba";
				flds.TrackKsn = track3words[0];
				flds.TrackBothEncrypted = track3words[3];
				flds.Encrypted = true;
				flds.EncryptionMode = EncryptionMode.TripleDES;

			} else if (mode=="0") {
				string track1 = track1_read ?? GetVariable(RbaVar_Track1, DefaultTimeout);
				if (track1==null)
					return AbortRead("Track 1 retrieval timed out");
				// Mode "0" carries clear tracks, so they are stored as ASCII bytes rather than in
				// the masked fields.
				flds.Track1 = Encoding.ASCII.GetBytes(track1);
				string track2 = track2_read ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (track2==null)
					return AbortRead("Track 2 retrieval timed out");
				flds.Track2 = Encoding.ASCII.GetBytes(track2);

			} else {
				// The *device* is confused about whether it's encrypting or not!
				return AbortRead("Unknown encryption mode");
			}

			// Account selection "1" maps to Checking and "2" to Savings. Any other reply leaves
			// both the event and _paymentState unchanged.
			if (IsInteracAuthorize(flds)) {
				string ty = GetVariable(RbaVar_DebitAccountSelection, DefaultTimeout);
				AccountType aty = AccountType.Unspecified;

				if (ty=="1")  // RbaAccountSelectionChecking
					aty = AccountType.Checking;

				else if (ty=="2")  // RbaAccountSelectionSavings
					aty = AccountType.Savings;

				if (aty!=AccountType.Unspecified)
					flds.AccountType = _paymentState.AccountType = aty;
			}

			flds.EventType = MsrEventType.Authorize;
			flds.NotificationType = MsrEventNotificationType.ResponseRequired;

			// ProcessBeforeAuthorize runs before the event is raised, so changes it makes to flds
			// reach the listener.
			ProcessBeforeAuthorize(flds);

			OnOperationEvent(flds);
			return true;
		}

		/// <summary>
		/// The message type is read from chars 3 and 4: "33.02…" goes to the 02 handler and
		/// "33.10…" to the 10 handler. "33.00" and any message with '9' at char 4 are ignored.
		/// </summary>
		void HandleChipMessage(object message)
		{
			try {
				string data = (string) message;
				switch (data[4]) {
						case '1':
							Handle3301Message(data);
							break;
						case '2':
							Handle3302Message(data);
							break;
						case '3':
							Handle3303Message(data);
							break;
						case '5':
							Handle3305Message(data);
							break;
						case '0':
							// With '0' at char 4, only a '1' at char 3 is handled; a '0' is
							// ignored and any other digit is rejected as unknown.
							if (data[3] == '1')
								Handle3310Message(data);
							else
								if (data[3] != '0')
									throw new NotSupportedException("Unknown chip message type: " + data.Substring(3, 2));
							break;
						case '9':
							return;
						default:
							throw new NotSupportedException("Unknown chip message type: " + data.Substring(3, 2));
				}
			} catch (Exception ex) {
				// Any exception from a handler, including the NotSupportedException above, is
				// logged and turned into an aborted read instead of escaping to the caller.
				log.LogMessage(MsrLogLevel.Critical, "Internal error in HandleChipMessage() request: {0}", ex);
				AbortRead("Library internal error [EMV]");
			}
		}

		static bool Is04xReply(string s) { return s.StartsWith("04."); }

		/// <summary>
		/// Returns false after aborting the read when the SRED data cannot be used; every other
		/// path returns true, including encryption modes other than "2" and "11", which add no
		/// track fields.
		/// </summary>
		bool FillInputEventFromChipData(MsrOperationEventFields flds, ChipData cd)
		{
			MsrLibUtil.ParseChipData(flds, cd);

			ChipDataElement acctsel = cd[RbaChipDataParser.ChipTag_Rba_InteracAccountType];
			// A chip-supplied account type overrides and updates _paymentState ("0" is Checking,
			// anything else Savings); without it, the account type chosen earlier in the payment
			// is carried over.
			if (acctsel!=null)
				flds.AccountType = _paymentState.AccountType = acctsel.StringValue=="0" ? AccountType.Checking : AccountType.Savings;
			else
				flds.AccountType = _paymentState.AccountType;

			// PIN block and PIN key serial number
			ChipDataElement pinblock = cd[RbaChipDataParser.ChipTag_Rba_OnlinePin];
			if (pinblock != null) {
				string data = pinblock.StringValue;
				// The first 16 chars are the PIN block; the KSN is the following 20 chars and is
				// only set when the value is at least 36 chars long.
				flds.PinBlock = data.Substring(0, 16);

				if (data.Length >= 36)
					flds.PinKsn = data.Substring(16, 20);
			}

			string mode = GetVariable(RbaVar_EncryptionStatus, DefaultTimeout);
			// When the encryption status cannot be read, the SRED path is assumed.
			if (mode==null)
				mode = "2";

			if (mode=="2") {
				string cvm_ret_dat = cd[0xFF1F].StringValue;
				TeliumSredData tsd;
				try {
					tsd = TeliumUtil.ParseTeliumSredData(new StringScanner(cvm_ret_dat), flds, false);

					if (!tsd.Success) {
						AbortRead("SRED parse failed: " + tsd.errorMessage, MsrOperationResult.DriverError);
						return false;
					}
					SetSredMacData(_paymentState, tsd);

				} catch (Exception ex) {
					LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
					// handle case where the user swiped track1-only card
					if (cvm_ret_dat.EndsWith("1B0000000")) {
						LogMessage(MsrLogLevel.Error, "Looks like someone swiped a track1-only card");
						AbortRead("OnGuard requires track 2 but only track1 was read", MsrOperationResult.ReadError);
						return false;
					}
					tsd = new TeliumSredData();
					tsd.errorMessage = ex.Message;
					AbortRead("SRED parse failed: " + tsd.errorMessage, MsrOperationResult.DriverError);
					return false;
				}

				// Keep the masked PAN for fallback to magstripe when using SRED
				_paymentState.PANMasked = tsd.maskedpan;
				
			} else if (mode=="11") {
				string track3 = cd[0xFF21].StringValue;
				flds.Track2Masked = MsrLib.ChipTags.Track2EquivalentFormatter.Instance.GetStringValue(cd[RbaChipDataParser.ChipTag_Rba_MaskedTrack2]);

				// Same colon-separated layout as in HandleAuthorize: word 0 is the KSN and word 3
				// the encrypted data.
				string[] track3words = track3.Split(':');

				flds.MsrType = "ingenicorba";
				flds.TrackKsn = track3words[0];
				flds.TrackBothEncrypted = track3words[3];
				flds.Encrypted = true;
				flds.EncryptionMode = EncryptionMode.TripleDES;
			}

			return true;
		}

		/// <summary>
		/// Returns null for null or empty input; otherwise it returns a ChipData with only the
		/// cardholder name elements, which may be empty when the card supplied none.
		/// </summary>
		static ChipData GetInheritChipData(ChipData cd)
		{
			if (cd==null || cd.Count==0)
				return null;

			List<ChipDataElement> candidates = new List<ChipDataElement>();

			foreach (ChipDataElement el in cd) {
				switch (el.TagId) {
				case MsrLib.ChipTags.CardholderName:
				case MsrLib.ChipTags.CardholderNameExtended:
					candidates.Add(el);
					break;
				}
			}

			return new ChipData(candidates);
		}

		/// <summary>
		/// Refunds keep more than purchases: track 2 equivalent data and the two RBA-specific tags
		/// read by FillInputEventFromChipData are kept along with the cardholder names.
		/// </summary>
		static ChipData GetRefundInheritChipData(ChipData cd)
		{
			if (cd==null || cd.Count==0)
				return null;

			List<ChipDataElement> candidates = new List<ChipDataElement>();

			foreach (ChipDataElement el in cd) {
				switch (el.TagId) {
				case MsrLib.ChipTags.Track2EquivalentData:
				case MsrLib.ChipTags.CardholderName:
				case MsrLib.ChipTags.CardholderNameExtended:
				case 0xFF1F:
				case 0xFF21:
					candidates.Add(el);
					break;
				}
			}

			return new ChipData(candidates);
		}

		/// <summary>
		/// Only builds a debug log of the 33.01 status flags and changes no state. Messages shorter
		/// than 46 chars are dropped with a warning. Each flag is one character at a fixed offset
		/// from 12 to 40, plus offset 43; a code that is not listed leaves its label with no value.
		/// </summary>
		private void Handle3301Message(string message)
		{
			// This local builder hides the logger field named log, so the method ends with
			// LogMessage rather than log.LogMessage.
			StringBuilder log = new StringBuilder();
			if (message.Length < 46) {
				LogMessage(MsrLogLevel.Warning, "Received too-short 33.01.x message.");
				return;
			}

			log.Append("* Transaction Type: ");
			char x33a4_Stage = message[12];
			switch (x33a4_Stage) {
				case '0':
					log.AppendLine("Purchase");
					break;
				case '1':
					log.AppendLine("Refund");
					break;
			}

			log.Append("* Chip card: ");
			char x33a5_Card = message[13];
			switch (x33a5_Card) {
				case '-':
					log.AppendLine("No chip card");
					break;
				case 'I':
					log.AppendLine("Inserted");
					break;
				case 'R':
					log.AppendLine("Removed");
					break;
			}

			log.Append("* EMV process: ");
			char x33a7_EmvApprove = message[14];
			switch (x33a7_EmvApprove) {
				case '-':
					log.AppendLine("Not started");
					break;
				case 'S':
					log.AppendLine("Started");
					break;
			}

			log.Append("* EMV completed: ");
			char x33a8_DelCard = message[15];
			switch (x33a8_DelCard) {
				case '-':
					log.AppendLine("Not completed");
					break;
				case 'C':
					log.AppendLine("Completed");
					break;
				case 'A':
					log.AppendLine("Approved");
					break;
				case 'D':
					log.AppendLine("Declined");
					break;
				case 'E':
					log.AppendLine("Error");
					break;
				case 'F':
					log.AppendLine("Fallback");
					break;
				case 'B':
					break;
			}

			log.Append("* Language: ");
			char x33a9_Language = message[16];
			switch (x33a9_Language) {
				case '-':
					log.AppendLine("Not selected");
					break;
				case 'M':
					log.AppendLine("Manually selected");
					break;
				case 'A':
					log.AppendLine("Automatically selected");
					break;
			}

			log.Append("* Application: ");
			char x33aA_Application = message[17];
			switch (x33aA_Application) {
				case '-':
					log.AppendLine("Not selected");
					break;
				case 'M':
					log.AppendLine("Manually selected");
					break;
				case 'A':
					log.AppendLine("Automatically selected");
					break;
			}

			log.Append("* Application: ");
			char x33aB_ConfApp = message[18];
			switch (x33aB_ConfApp) {
				case '-':
					log.AppendLine("Not confirmed");
					break;
				case 'A':
					log.AppendLine("Confirmation accepted");
					break;
				case 'R':
					log.AppendLine("Confirmation rejected");
					break;
			}

			log.Append("* Rewards: ");
			char x33aC_Reward = message[19];
			switch (x33aC_Reward) {
				case '-':
					log.AppendLine("No rewards request");
					break;
				case 'R':
					log.AppendLine("Rewards request received");
					break;
				case 'S':
					log.AppendLine("Rewards response sent");
					break;
			}

			log.Append("* Payment type: ");
			char x33aD_CardType = message[20];
			switch (x33aD_CardType) {
				case '-':
					log.AppendLine("Request not received");
					break;
				case 'R':
					log.AppendLine("Request received");
					break;
				case 'S':
					log.AppendLine("Response sent");
					break;
			}

			log.Append("* Amount: ");
			char x33aE_Amount = message[21];
			switch (x33aE_Amount) {
				case '-':
					log.AppendLine("Not confirmed");
					break;
				case 'A':
					log.AppendLine("Confirmation accepted");
					break;
				case 'R':
					log.AppendLine("Confirmation rejected");
					break;
			}

			log.Append("* Last PIN Try: ");
			char x33aF_LastTry = message[22];
			switch (x33aF_LastTry) {
				case '-':
					log.AppendLine("Not last try");
					break;
				case 'L':
					log.AppendLine("Last try");
					break;
			}

			log.Append("* Offline PIN: ");
			char x33a00_OffPin = message[23];
			switch (x33a00_OffPin) {
				case '-':
					log.AppendLine("Not entered");
					break;
				case 'P':
					log.AppendLine("Entered");
					break;
				case 'B':
					log.AppendLine("Bypassed");
					break;
			}

			log.Append("* Account Type: ");
			char x33a01_XTType = message[24];
			switch (x33a01_XTType) {
				case '-':
					log.AppendLine("Not selected");
					break;
				case 'C':
					log.AppendLine("Checking");
					break;
				case 'S':
					log.AppendLine("Savings");
					break;
			}

			log.Append("* Auth request: ");
			char x33a02_AuthReq = message[25];
			switch (x33a02_AuthReq) {
				case '-':
					log.AppendLine("Not sent");
					break;
				case 'S':
					log.AppendLine("Sent");
					break;
				case 'F':
					log.AppendLine("Failed to send");
					break;
			}

			log.Append("* Auth response: ");
			char x33a03_AuthRep = message[26];
			switch (x33a03_AuthRep) {
				case '-':
					log.AppendLine("Not received");
					break;
				case 'R':
					log.AppendLine("Received");
					break;
				case 'T':
					log.AppendLine("Internal Timeout");
					break;
				case 'H':
					log.AppendLine("Host not available");
					break;
				case 'S':
					break;
			}

			log.Append("* Confirmation response: ");
			char x33a04_ConfRep = message[27];
			switch (x33a04_ConfRep) {
				case '-':
					log.AppendLine("Not sent");
					break;
				case 'S':
					log.AppendLine("Sent");
					break;
				case 'F':
					log.AppendLine("Failed to send");
					break;
			}

			log.Append("* Transaction canceled: ");
			char x33a05_TranCan = message[28];
			switch (x33a05_TranCan) {
				case '-':
					log.AppendLine("Not canceled");
					break;
				case 'C':
					log.AppendLine("Canceled");
					break;
			}

			log.Append("* Card readable: ");
			char x33a06_CardRea = message[29];
			switch (x33a06_CardRea) {
				case '-':
					log.AppendLine("Not invalid or not detected");
					break;
				case 'I':
					log.AppendLine("Invalid w/fallback");
					break;
				case 'N':
					log.AppendLine("Invalid w/o fallback");
					break;
			}

			log.Append("* Application block: ");
			char x33a07_AppBlo = message[30];
			switch (x33a07_AppBlo) {
				case '-':
					log.AppendLine("Not blocked");
					break;
				case 'B':
					log.AppendLine("Blocked");
					break;
			}

			log.Append("* Error: ");
			char x33a08_Error = message[31];
			switch (x33a08_Error) {
				case '-':
					log.AppendLine("No fatal errors");
					break;
				case 'F':
					log.AppendLine("Fatal error");
					break;
				case 'K':
					log.AppendLine("Track 2 data consistency failed");
					break;
				case 'O':
					log.AppendLine("UI Timeout");
					break;
				case 'X':
					log.AppendLine("EMV card application expired");
					break;
				case 'C':
					log.AppendLine("Cashback error");
					break;
				case 'B':
					log.AppendLine("Cashback with PIN bypass");
					break;
			}

			log.Append("* Premature card removal: ");
			char x33a09_Remove = message[32];
			switch (x33a09_Remove) {
				case '-':
					log.AppendLine("No early removal");
					break;
				case 'R':
					log.AppendLine("Card removed prematurely");
					break;
			}

			log.Append("* Card support: ");
			char x33a0A_Support = message[33];
			switch (x33a0A_Support) {
				case '-':
					log.AppendLine("No status");
					break;
				case 'N':
					log.AppendLine("Card not supported");
					break;
			}

			log.Append("* Interac MAC Verificiation: ");
			char x33a0B_Mac = message[34];
			switch (x33a0B_Mac) {
				case '-':
					log.AppendLine("No MAC");
					break;
				case 'P':
					log.AppendLine("MAC Passed");
					break;
				case 'F':
					log.AppendLine("MAC Failed");
					break;
			}

			log.Append("* Post-confirm wait started: ");
			char x33a0C_PostCon = message[35];
			switch (x33a0C_PostCon) {
				case '-':
					log.AppendLine("Not started");
					break;
				case 'S':
					log.AppendLine("Started");
					break;
			}

			log.Append("* Signature request: ");
			char x33a0D_SignRe = message[36];
			switch (x33a0D_SignRe) {
				case '-':
					log.AppendLine("Not started");
					break;
				case 'S':
					log.AppendLine("Started");
					break;
				case 'E':
					log.AppendLine("Completed");
					break;
				case 'R':
					log.AppendLine("Paper signature requested");
					break;
			}

			log.Append("* Transaction preparation response: ");
			char x33a0E_TraPre = message[37];
			switch (x33a0E_TraPre) {
				case '-':
					log.AppendLine("Not sent");
					break;
				case 'S':
					log.AppendLine("Sent");
					break;
				case 'F':
					log.AppendLine("Failed to send");
					break;
			}

			log.Append("* EMV Flow: ");
			char x33a0F_FlowSu = message[38];
			switch (x33a0F_FlowSu) {
				case '-':
					log.AppendLine("No suspend");
					break;
				case '1':
					log.AppendLine("EMV suspended");
					break;
				case '0':
					log.AppendLine("EMV resumed");
					break;
			}

			log.Append("* Online PIN: ");
			char x33a10_OnPin = message[39];
			switch (x33a10_OnPin) {
				case '-':
					log.AppendLine("No state");
					break;
				case 'R':
					log.AppendLine("PIN entry requested");
					break;
				case 'C':
					log.AppendLine("Failed PIN");
					break;
				case 'A':
					log.AppendLine("PIN Accepted");
					break;
				case 'B':
					log.AppendLine("PIN bypassed");
					break;
				case 'E':
					log.AppendLine("PIN entry failed");
					break;
				case 'I':
					log.AppendLine("PIN Invalid");
					break;
				case 'D':
					log.AppendLine("PIN not verified");
					break;
				case 'F':
				case 'G':
				case 'H':
					break;
			}

			log.Append("* EMV Step: ");
			char x33a11_EmvSte = message[40];
			if (x33a11_EmvSte == '-')
				log.AppendLine("Not started");
			else
				log.AppendLine("Step " + message[40]);

			log.Append("* EMV cashback: ");
			switch (message[43]) {
				case '-':
					log.AppendLine("No state");
					break;
				case 'R':
					log.AppendLine("Cashback Requested");
					break;
				case 'C':
					log.AppendLine("Cashback accepted");
					break;
			}
			LogMessage(MsrLogLevel.Debug4, log.ToString());
		}

		void Handle3302Message(string message)
		{
			// Receiving tag data clears _ignoreOneReset and sets emvMode.
			_ignoreOneReset = false;

			if (emvp_02 == null)
				emvp_02 = new RbaChipDataParser(log);
			emvMode = true;

			// When ParseTagDataMessage returns false, nothing else happens for this message.
			if (!emvp_02.ParseTagDataMessage(message))
				return;

			MsrDeviceOperationBase op = CurrentOperation;
			if (op==null)
				return;

			// Request any tags missing from the 33.02 data
			int[] missingTags = null;
			// The currency exponent tag is only requested when a CardRead event will be raised,
			// since that event carries the chip data to the application.
			if (_paymentOptions.EnableCardReadEvent)
				missingTags = emvp_02.GetMissingTags(new int[]{MsrLib.ChipTags.TransactionCurrencyExponent});

			// emvp_10 is cleared first so Got3302Data cannot merge tags left over from an earlier
			// 33.10 reply.
			emvp_10 = null;
			if (missingTags!=null && missingTags.Length > 0) {
				// The flow resumes in Handle3310Message, which calls Got3302Data once the
				// requested tags arrive.
				RetrieveEmvTags(missingTags, Emv3310Reason.Handle3302);

			} else {
				Got3302Data();
			}
		}

		/// <summary>
		/// Both parsers are consumed and set to null here, so a later 33.02 or 33.10 starts with a
		/// fresh parser.
		/// </summary>
		void Got3302Data()
		{
			List<ChipDataElement> cde = emvp_02.GetChipDataElements();
			emvp_02 = null;

			if (emvp_10 != null) {
				cde.AddRange(emvp_10.GetChipDataElements());
				emvp_10 = null;
			}

			ChipData cd = new ChipData(cde);

			// The inherited subset is chosen by payment mode, so refunds keep track and tag data
			// that purchases drop.
			if (_paymentState.PaymentMode == PaymentMode.Return)
				_inheritChipData = GetRefundInheritChipData(cd);
			else
				_inheritChipData = GetInheritChipData(cd);

			if (_paymentOptions.EnableCardReadEvent) {
				_dccChipData = cd;

				MsrOperationEventFields info = new MsrOperationEventFields();
				info.EventType = MsrEventType.CardRead;
				info.NotificationType = MsrEventNotificationType.Informational;
				info.ChipData = cd;
				info.ChipMode = true;
				info.EntryMode = EntryMode.ICC;
				info.TransactionAmount = _paymentOptions.TenderAmount;

				// The informational event carries the same account, PIN and encryption fields as
				// an authorization; if they cannot be filled, the read is aborted and no event is
				// raised.
				if (!FillInputEventFromChipData(info, cd)) {
					AbortRead("Error parsing chip data", MsrOperationResult.DriverError);
					return;
				}

				CardReadEventCallbacks cb = new CardReadEventCallbacks(CurrentOperation, logShim);
				// With the event enabled, post-read processing waits for the application to
				// complete the callbacks; chip_cardRead_EventComplete then continues with
				// DoPost3302Processing.
				cb.EventComplete += new Action<MsrEventInternalCallbacks>(chip_cardRead_EventComplete);
				info.EventCallbacks = cb;

				OnOperationEvent(info);

			} else {
				DoPost3302Processing();
			}
		}

		void chip_cardRead_EventComplete(MsrEventInternalCallbacks obj)
		{
			CardReadEventCallbacks cb = (CardReadEventCallbacks) obj;
			_handlingCardReadEvent = false;

			// Processing stops unless the application completed the event and the new options were
			// applied without error.
			if (!do_CardRead_EventComplete(cb, true)) {
				return;
			}

			DoPost3302Processing();
		}

		/// <summary>
		/// Stores the reason so Handle3310Message knows which step to resume. Tags become uppercase
		/// hex of 2, 4 or 8 digits by size, joined with ':'; for tags 0x9A and 0x9F02 the payload
		/// is "33.10.0000&lt;FS&gt;T&lt;FS&gt;9A:9F02&lt;FS&gt;".
		/// </summary>
		void RetrieveEmvTags(int[] tags, Emv3310Reason reason)
		{
			emv3310Reason = reason;

			StringBuilder payload = new StringBuilder();
			payload.Append("33.10.0000\u001CT\u001C");

			bool first = true;
			foreach (int tagid in tags) {
				if (first)
					first = false;
				else
					payload.Append(':');

				uint tu = (uint) tagid;
				string tag_hex;
				if (tu<=0xFF)
					tag_hex = tu.ToString("X2");
				else if (tu<=0xFFFF)
					tag_hex = tu.ToString("X4");
				else
					tag_hex = tu.ToString("X8");

				payload.Append(tag_hex);
			}

			payload.Append('\u001C');

			SendMessage(payload.ToString());
		}

		void Handle3310Message(string message)
		{
			if (emvp_10 == null)
				emvp_10 = new RbaChipDataParser(log);

			if (!emvp_10.ParseTagDataMessage(message))
				return;

			// The reason is reset before dispatch, so a handler that issues a new RetrieveEmvTags
			// can set a fresh reason without it being cleared afterwards.
			Emv3310Reason currReason = this.emv3310Reason;
			this.emv3310Reason = Emv3310Reason.Unknown;
			switch (currReason) {
				case Emv3310Reason.Handle3302:
					Got3302Data();
					break;
				case Emv3310Reason.Handle3303:
					Got3303Data();
					break;
				case Emv3310Reason.Handle3305:
					Got3305Data();
					break;
				default:
					LogMessage(MsrLogLevel.Warning, "33.10 message has unknown cause {0}", currReason);
					break;
			}

			emvp_10 = null;
		}

		/// <summary>
		/// Only codes from 'A' to 'Z' are accepted; any other result leaves the forced type
		/// unchanged. The type is only pushed to the device when rbacfg_spinTheBinEnabled is false,
		/// and a failed push throws.
		/// </summary>
		void SetupForceCardType(string forceType)
		{
			char ct = GetPaymentTypeChar(forceType);
			if (ct>='A' && ct<='Z') {
				_forceCardType = ct;
				if (!rbacfg_spinTheBinEnabled && !SetPaymentType(ct, true))
					ThrowLastError("SetPaymentType");
			}
		}

		/// <summary>
		/// Only a Complete state applies options, and only the options the application set or
		/// changed are copied. Any other state returns false without aborting; an exception aborts
		/// the read with DriverError.
		/// </summary>
		bool do_CardRead_EventComplete(CardReadEventCallbacks cb, bool isChipMode)
		{
			LogMessage(MsrLogLevel.Debug3, "CardRead event processing completed with state = {0}", cb.EventState);
			if (cb.EventState==MsrEventState.Complete) {
				try {
					PaymentOptions opts = cb.NewPaymentOptions;
					if (opts!=null) {
						LogMessage(MsrLogLevel.Verbose, "Applying new payment options...");

						// Handle whatever the app has changed.
						if (opts.DccCurrencyScale.HasValue)
							_paymentOptions.DccCurrencyScale = opts.DccCurrencyScale;
						if (opts.DccExchangeRate.HasValue)
							_paymentOptions.DccExchangeRate = opts.DccExchangeRate;
						if (opts.DccCurrencyCode!=null)
							_paymentOptions.DccCurrencyCode = opts.DccCurrencyCode;
						if (opts.DisplayLines!=null) {
							_paymentOptions.DisplayLines = opts.DisplayLines;
							DisplayLines(opts.DisplayLines);
						}
						if (opts.ForceCardType!=null && _paymentOptions.ForceCardType!=opts.ForceCardType) {
							_paymentOptions.ForceCardType = opts.ForceCardType;
							SetupForceCardType(opts.ForceCardType);
						}
						// A zero tender amount means unchanged. In chip mode the new amount is
						// only stored here and is sent later in the chip flow.
						if (opts.TenderAmount!=0 && opts.TenderAmount!=_paymentOptions.TenderAmount) {
							_paymentOptions.TenderAmount = opts.TenderAmount;
							SetTenderAmount(opts.TenderAmount);
							if (!isChipMode && !SendTenderAmount())  // in chip, do_chipbegin calls SendTenderAmount
								ThrowLastError("SendTenderAmount");
						}
						if (opts.ChipData!=null)
							_paymentOptions.ChipData = opts.ChipData;
					}
					return true;

				} catch (Exception ex) {
					LogMessage(MsrLogLevel.Error, "Exception in post-CardRead processing: {0}", ex);

					AbortRead(CreateFailureResult(MsrOperationResult.DriverError));
				}
			}

			return false;
		}

		void DoPost3302Processing()
		{
			// Handle DCC params
			ICollection<ChipDataElement> chipdata;
			// With a DCC currency code set, the DCC parameters are built from the chip data saved
			// for the CardRead event and followed by any application-supplied chip data; otherwise
			// only the application data is sent.
			if (_paymentOptions.DccCurrencyCode!=null) {
				LogMessage(MsrLogLevel.Debug1, "Applying DCC parameters (code = {0}, scale = {1}, rate = {2})", _paymentOptions.DccCurrencyCode, _paymentOptions.DccCurrencyScale, _paymentOptions.DccExchangeRate);

				List<ChipDataElement> l = new List<ChipDataElement>();
				MsrLibUtil.GetEmvDccParameters(l, _dccChipData, _paymentOptions, true);

				if (_paymentOptions.ChipData!=null)
					l.AddRange(_paymentOptions.ChipData);

				chipdata = l;
			} else {
				chipdata = _paymentOptions.ChipData;
			}

			if (rbacfg_quickchip_aids!=null) {
				System.Text.StringBuilder quickChipMessagePayload = new System.Text.StringBuilder();
				quickChipMessagePayload.Append("");

				if (!SendMessage(quickChipMessagePayload.ToString()))
					AbortRead("Error sending 33.01 Quick-chip message", MsrOperationResult.DriverError);

				log.LogMessage(MsrLogLevel.Debug3, "Preparing quick-chip transaction");
			}

			// The parameters are sent with 33.09 only when there are any. Chars 6-7 of the reply
			// are the status, so a reply starting "33.09.00" passes and any other status aborts
			// with DeviceError.
			if (chipdata!=null && chipdata.Count>0) {
				StringBuilder payload = new StringBuilder();
				payload.Append("33.09.0000\u001CT\u001C").Append(RbaChipDataFormatter.FormatChipData(chipdata));

				string sResponse = SendMessageWaitReply(payload.ToString(), DefaultTimeout, Is3309Response);
				string s3A6_Response = sResponse.Substring(6, 2);
				if (s3A6_Response!="00") {
					LogMessage(MsrLogLevel.Error, "33.09 command failed: {0}", s3A6_Response);
					AbortRead("Could not apply EMV parameters", MsrOperationResult.DeviceError);
					return;
				}
			}

			ContinueAfterChipBegin();
		}

		void ContinueAfterChipBegin()
		{
			string sendEmvAmount = "04.0B" + GetTenderAmountCents();

			// The flag is set before sending so the matching 04 reply is accepted by
			// Handle04Response.
			_waitingFor04Response = true;

			SendMessage(sendEmvAmount);
		}

		void Handle04Response(object arg)
		{
			Handle04Response((string)arg);
		}

		void Handle04Response(string rspdata)
		{
			// Only the first reply after ContinueAfterChipBegin is processed; any later one is
			// ignored because the flag has been cleared.
			if (_waitingFor04Response)
				_waitingFor04Response = false;
			else
				return;

			// Everything after the 5-char prefix is cashback in cents: "04.0B250" gives 2.50m,
			// which HandleAuthorize then reuses instead of querying the device.
			string cashbackCents = rspdata.Substring(0x5);
			cashback_amt = ((decimal)int.Parse(cashbackCents))*0.01m;

			// Send the amount related and change USB mode to 33
			if (!SendTenderAmount())
				throw new Exception("Error sending tender amount");
		}
	}
}
