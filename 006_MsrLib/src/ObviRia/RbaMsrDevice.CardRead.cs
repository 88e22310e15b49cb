/*
 * Turns messages from an RBA payment terminal into operation events and replies for the caller of
 * the driver. GetDeviceMessageHandler picks a callback from a message's first two characters.
 * Card-read responses are parsed by CreateCardReadResult into event fields. 19.x and 86.x messages
 * are unpacked by Handle19x/Handle86x into SpinTheBinData for SpinTheBin, which chooses a card
 * type, may raise a card-read event and answers the device now or when the event completes.
 * CancelPayment arms a watchdog on _abortHelper and queues DoCancelPayment, which disarms it,
 * while HandleHardReset acts on 10.x messages using _ignoreOneReset and _hardResetAction.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;


namespace ObviRia
{
	internal partial class RbaMsrDevice : MsrLib.MsrDeviceDriverBase, IRbaDevice, IDisposable
	{
		/// <summary>
		/// Returns true only when an abort helper exists and an abort has been requested; a null
		/// helper is logged and treated as not aborted.
		/// </summary>
		private bool CheckAborted(string info)
		{
			if (_abortHelper == null) {
				LogMessage(MsrLogLevel.Warning, "FAILSAFE TRIGGERED: {0}: _abortHelper == null", info);
				return false;
			} else if (_abortHelper.IsAbortRequested) {
				LogMessage(MsrLogLevel.Information, "{0}: IsAbortRequested = true", info);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Watchdog callback armed by CancelPayment: if the queued cancel has not stopped the
		/// watchdog first, the device is rebooted and reported as removed. Exceptions are logged
		/// and swallowed so none escapes the callback.
		/// </summary>
		private void AbortFailsafe(object unused)
		{
			try {
				LogMessage(MsrLogLevel.Warning, "AbortFailsafe: Watchdog timer expired, bringing out the big guns");
				Reboot();
				OnDeviceRemoved();
			}
			catch (Exception e) {
				LogMessage(MsrLogLevel.Critical, "AbortFailsafe: Unhandled exception: {0}", e);
			}
		}

		/// <summary>
		/// Returns at once without cancelling anything itself; the work runs later in
		/// DoCancelPayment on the event queue.
		/// </summary>
		public override void CancelPayment()
		{
			if (_abortHelper == null) {
				LogMessage(MsrLogLevel.Warning, "FAILSAFE TRIGGERED: CancelPayment(): _abortHelper == null, ignoring");
				return;
			}

			// A second cancel while one is already flagged, or a watchdog that StartWatchdog
			// refuses to arm, is dropped so only one cancel is queued at a time.
			if ((_abortHelper.IsAbortRequested) ||
				!_abortHelper.StartWatchdog(AbortFailsafe, 10000)) {
				LogMessage(MsrLogLevel.Warning, "FAILSAFE TRIGGERED: CancelPayment(): Abort already requested, ignoring");
				return;
			}

			LogMessage(MsrLogLevel.Debug1, "Queueing payment abort command");
			_eventQueue.PostEvent(new MessageInfo(DoCancelPayment));
		}

		/// <summary>
		/// Runs from the event queue, so it must run before the watchdog expires or AbortFailsafe
		/// reboots the device.
		/// </summary>
		private void DoCancelPayment(object unused)
		{
			LogMessage(MsrLogLevel.Debug1, "Queued payment abort command executing");

			if (_abortHelper == null) {
				LogMessage(MsrLogLevel.Warning, "FAILSAFE TRIGGERED: DoCancelPayment(): _abortHelper == null!");
				return;
			}
			// Stopped before any device I/O, so a slow exit below cannot trigger the reboot
			// failsafe.
			_abortHelper.StopWatchdog();

			// With a card inserted the cancel goes through a hard reset; clearing _ignoreOneReset
			// and choosing GoToAdvertising makes HandleHardReset leave the transaction state on
			// the next 10.x message instead of swallowing it.
			if (_cardInserted) {
				_ignoreOneReset = false;
				_hardResetAction = HardResetAction.GoToAdvertising;
				HardReset(false);
				return;
			}

			// Without a card, the transaction state is left directly and the driver goes idle; a
			// failed exit is passed to ThrowLastError with the step name.
			if (!ExitTransactionState()) {
				ThrowLastError("ExitTransactionState");
			}

			SetStateIdle();
		}

		private MsrOperationEventFields CreateFailureResult(MsrOperationResult res)
		{
			return CreateFailureResult(res, null);
		}

		/// <summary>
		/// Builds a one-way OperationFailed event tagged with the current chip mode; errorMessage
		/// may be null.
		/// </summary>
		private MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorMessage)
		{
			return new MsrOperationEventFields()
			{
				ChipMode = emvMode,
				EventType = MsrEventType.OperationFailed,
				NotificationType = MsrEventNotificationType.OneWay,
				Result = res,
				ErrorMessage = errorMessage
			};
		}

		/// <summary>
		/// The cancel fields come from the current payment state with UserCancel as the reason, not
		/// from a fixed result code.
		/// </summary>
		private MsrOperationEventFields CreateUserCancelResult()
		{
			MsrOperationEventFields fields = new MsrOperationEventFields();
			MsrEventUtil.FillPaymentCancelEventFields(logShim, _paymentState, fields, PaymentCancelReason.UserCancel);
			return fields;
		}

		private MsrOperationEventFields CreateUserCancelResult(string message)
		{
			var res = CreateUserCancelResult();
			res.ErrorMessage = message;
			return res;
		}

		/// <summary>
		/// Expects a message id in characters 0-2, a status in character 3 and, for a good read, an
		/// entry-mode letter in character 4 followed by FS-separated track fields.
		/// </summary>
		private MsrOperationEventFields CreateCardReadResult(string rawmsg)
		{
			string readStatus;
			MsrEventType eventType;
			MsrOperationResult opResult;
			// The status character picks both the event type and the result; only '0' yields a
			// CardRead event. Example: "23.1" gives OperationFailed with ReadError, and an
			// unlisted digit such as '5' gives UnknownError.
			switch (rawmsg[3]) {
				case '0':
					readStatus = "Good Read";
					eventType = MsrEventType.CardRead;
					opResult = MsrOperationResult.Success;
					break;
				case '1':
					readStatus = "Bad Read";
					eventType = MsrEventType.OperationFailed;
					opResult = MsrOperationResult.ReadError;
					break;
				case '2':
					readStatus = "Cancelled";
					eventType = MsrEventType.OperationFailed;
					opResult = MsrOperationResult.UserCancel;
					break;
				case '3':
					readStatus = "Button Pressed";
					eventType = MsrEventType.OperationFailed;
					opResult = MsrOperationResult.DriverError;
					break;
				case '7':
					readStatus = "Encryption Failed";
					eventType = MsrEventType.OperationFailed;
					opResult = MsrOperationResult.SredEncryptionError;
					break;
				case '9':
					readStatus = "Declined";
					eventType = MsrEventType.OperationFailed;
					opResult = MsrOperationResult.DeviceError;
					break;
				default:
					readStatus = "Unknown";
					eventType = MsrEventType.OperationFailed;
					opResult = MsrOperationResult.UnknownError;
					break;
			}
			log.LogMessage(MsrLogLevel.Verbose,
				"Card read response has status code {0} which is '{1}' according to RBA docs and is interpreted as {2}",
				rawmsg[3], readStatus, opResult
			);

			var fields = new MsrOperationEventFields();
			fields.NotificationType = MsrEventNotificationType.OneWay;
			fields.EventType = eventType;
			fields.Result = opResult;

			bool manual = false;
			// Failed reads return here with no track data or entry mode.
			if (eventType != MsrEventType.CardRead) {
				return fields;
			}

			int next = 4; // 0-based index of next character to parse

			// 'S' (chip) returns at once with only the entry mode set; an unlisted letter leaves
			// EntryMode unset but the track fields are still parsed.
			switch (rawmsg[next++]) {
				case 'C':
					fields.EntryMode = EntryMode.Rfid;
					break;

				case 'T':
				case 'H'://manual entry
					fields.EntryMode = EntryMode.Manual;
					manual = true;
					break;

				case 'M':
					fields.EntryMode = EntryMode.Swiped;
					break;

				case 'S':
					fields.EntryMode = EntryMode.ICC;
					return fields;

				default:
					break;
			}
			// Example: "23.0M" + A + FS + B + FS + C splits into tracks {A, B, C}.
			string[] tracks = rawmsg.Substring(next).Split(FS_array);
			// The array is rebuilt with two entries and the first field moved to index 1, so the
			// branches below read it as tracks[1] and any further fields are dropped.
			if ((rawmsg[0] == '8') && (tracks[0].Length > 0)) {
				// 84,M<track 1>... It seems this is only track 1 if the first number
				// is 1.  If the first number is 2, track 2 seems to come before the
				// <fs> track 1 delimiter
				tracks = new string[] {"", tracks[0]};
			}

			// Read from the device on every card read; the value selects the parsing branch, with
			// "2" being OnGuard and "11" Generic TDES in DecodeEncryptionMode.
			string encryption = GetVariable(RbaVar_23xEncryptionStatus, DefaultTimeout);
			log.LogMessage(MsrLogLevel.Verbose,
				"Encryption mode is {0} ({1})", encryption, DecodeEncryptionMode(encryption) ?? "Unknown");
			if (encryption == "2") {
				fields.MsrType = "ingenicorba";
				string trackdata = tracks[1];
				TeliumSredData parsed;
				try {
					parsed = TeliumUtil.ParseTeliumSredData(new MsrLib.StringScanner(trackdata), fields, manual);
					// When _manualEntryKludge is set, a record reported as swiped but carrying
					// service code "000" and cardholder name "MANUAL ENTRY/" is recast as manual:
					// masked track 1 is dropped and Track2Encrypted gets an 'M' prefix.
					if ((!parsed.manual) && _manualEntryKludge && (parsed.serviceCode == "000") && (parsed.nameOnCard == "MANUAL ENTRY/")) {
						LogMessage(MsrLogLevel.Verbose, "Detected manual-entry data misreported as swiped, correcting...");
						fields.Track1Masked = null;
						fields.EntryMode = EntryMode.Manual;
						fields.Track2Encrypted = 'M' + fields.Track2Encrypted;
					}
				}
				catch (Exception ex) {
					LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
					// Track data with this suffix is reported as a ReadError for a card without
					// track 2; any other exception becomes a TeliumSredData carrying the exception
					// message, reported below when Success is false.
					if (trackdata.EndsWith("1B0000000")) {
						LogMessage(MsrLogLevel.Error, "Looks like someone swiped a track1-only card");
						return CreateFailureResult(MsrOperationResult.ReadError, "OnGuard requires track 2 but only track1 was read");
					}
					parsed = new TeliumSredData();
					parsed.errorMessage = ex.Message;
				}
				if (!parsed.Success) {
					return CreateFailureResult(MsrOperationResult.DriverError, "SRED parse failed: " + parsed.errorMessage);
				}
			}
			else if (encryption == "11") {
				// Non-emv with 3des keys
				var ksn_data = tracks[2].Split(new char[] {':'});
				// tracks[2] is split on ':' with field 0 used as the KSN and field 3 as the
				// encrypted data, so this branch needs three tracks and at least four
				// colon-separated fields.
				fields.Track1Masked = tracks[0];
				fields.Track2Masked = tracks[1];
				fields.Encrypted = true;
				fields.TrackKsn = ksn_data[0];
				fields.TrackBothEncrypted = ksn_data[3];
				fields.MsrType = "ingenicorba";
				fields.EncryptionMode = EncryptionMode.TripleDES;
			}
			else if (tracks.Length >= 3) {
				/* The presence of track data drives whether there are encrypted tracks,
				 * because the device returns ASCII data as-is when SRED is disabled.
				 */
				fields.Encrypted = true;
				// Any response with three or more fields that is not OnGuard or TDES is treated as
				// RSA-encrypted.
				fields.EncryptionMode = EncryptionMode.RSA;

				fields.Track1Masked = tracks[0];
				fields.Track2Masked = tracks[1];
				string trackdata = tracks[2];
				// Example: "ABCD:1234" gives encrypted data "ABCD" and KSN ":1234" (the colon is
				// kept); with no colon the whole field is the encrypted data and the driver's
				// keyId is used as the KSN.
				int peer = trackdata.IndexOf(':');
				if (peer >= 0) {
					fields.TrackKsn = trackdata.Substring(peer);
					fields.TrackBothEncrypted = trackdata.Substring(0, peer);
				}
				else {
					fields.TrackBothEncrypted = trackdata;
					fields.TrackKsn = keyId;
				}
			}
			else {
				// Unencrypted data is copied as ASCII bytes; an empty field leaves that track null
				// instead of an empty array.
				if (tracks[0].Length > 0) {
					fields.Track1 = Encoding.ASCII.GetBytes(tracks[0]);
				}
				if (tracks[1].Length > 0) {
					fields.Track2 = Encoding.ASCII.GetBytes(tracks[1]);
				}
			}
			return fields;
		}

		/// <summary>
		/// Returns null for messages shorter than two characters or with an unlisted prefix.
		/// Example: "23.0M..." and "87..." both map to CardReadResponseCallback, and "33" messages
		/// also need at least five characters.
		/// </summary>
		private WaitCallback GetDeviceMessageHandler(string message)
		{
			if (message.Length < 2) {
				return null;
			}
			switch (message[0]) {
				case '0':
					switch (message[1]) {
						case '4':
							return Handle04Response;
						case '9':
							return Handle09Message;
					}
					break;
				case '1':
					switch (message[1]) {
						case '0':
							return HardResetCallback;
						case '9':
							return Handler_19x;
					}
					break;
				case '2':
					switch (message[1]) {
						case '0':
							return SigCapResponseCallback;
						case '1':
						case '7':
							return DataEntryResponseCallback;
						case '3':
							return CardReadResponseCallback;
						case '4':
							return FormResponseCallback;
						case '5':
							return TcResponseCallback;
					}
					break;
				case '3':
					switch (message[1]) {
						case '3':
							if (message.Length < 5) {
								return null;
							}
							return ChipMessageCallback;
					}
					break;
				case '5':
					switch (message[1]) {
						case '0':
							return AuthorizeCallback;
					}
					break;
				case '8':
					switch (message[1]) {
						case '6':
							return Handler_86x;
						case '7':
							return CardReadResponseCallback;
					}
					break;
			}

			return null;
		}

		private bool AbortRead(string message)
		{
			return AbortRead(message, MsrOperationResult.DriverError);
		}

		private bool AbortRead(string message, MsrLib.MsrOperationResult result)
		{
			return AbortRead(CreateFailureResult(result, message));
		}

		/// <summary>
		/// Always returns true so bool handlers can return AbortRead(...) directly. The failure
		/// event goes out before the cancel is queued, and a failing CancelPayment is logged
		/// instead of thrown.
		/// </summary>
		private bool AbortRead(MsrLib.MsrOperationEventFields f)
		{
			log.LogMessage(MsrLogLevel.Warning, (f.ErrorMessage??"Unspecified error") + ", aborting transaction");
			OnOperationEvent(f);
			try {
				CancelPayment();
			}
			catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "CancelTransaction() failure while aborting read: {0}", ex);
			}
			return true;
		}

		/// <summary>
		/// Unlike the 19.x and 86.x wrappers, an exception here is only logged; the read is not
		/// aborted.
		/// </summary>
		private void Handle23xResponse(object message)
		{
			try {
				Handle23xResponse((string)message);
			}
			catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "Internal error in Handle23xResponse() request: {0}", ex);
			}
		}

		private void Handle23xResponse(string message)
		{
			// A response arriving with no current operation is dropped.
			if (CurrentOperation == null) {
				return;
			}

			var res = CreateCardReadResult(message);

			// In fake-transaction mode, payment reads go to HandleFakeTransCardRead, which is then
			// responsible for the state; otherwise the result is raised and the driver goes idle.
			if (_fakeTransMode && (CurrentOperation.OperationType == MsrOperationType.Payment)) {
				HandleFakeTransCardRead(res, message);
			}
			else {
				OnOperationEvent(res);
				SetStateIdle();
			}
		}


		private void Handle19x(object message)
		{
			try {
				Handle19x((string)message);
			}
			catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "Internal error in Handle19x(): {0}", ex);
				AbortRead("Library internal error [STB]");
			}
		}

		private void Handle86x(object message)
		{
			try {
				Handle86x((string)message);
			}
			catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "Internal error in Handle86x(): {0}", ex);
				AbortRead("Library internal error [STB]");
			}
		}

		/// <summary>
		/// The first FS field is a header: entry mode at index 3, track codes at 4 and 5, and
		/// counter plus account from index 7. Example: counter_acctnum "0001412345678901" gives
		/// card_bin "412345", the six characters after the four-character counter.
		/// </summary>
		private void Handle19x(string message)
		{
			string[] parts = message.Split(FS_array);

			var data = new SpinTheBinData();
			data.message = message = parts[0];
			data.entryModeCode = message[3];
			data.track1Code = message[4];
			data.track2Code = message[5];
			data.reserved = message[6];
			data.counter_acctnum = message.Substring(7);
			data.card_bin = data.counter_acctnum.Substring(4, 6);
			// Two fields place the service code in field 1 and four fields place it in field 3;
			// with three fields it stays null and SpinTheBin fetches it from the device.
			if ((parts.Length == 2) && !String.IsNullOrEmpty(parts[1])) {
				data.src = parts[1];
			}
			else if ((parts.Length == 4) && !String.IsNullOrEmpty(parts[3])) {
				data.src = parts[3];
			}
			if (parts.Length >= 3) {
				data.track1 = parts[1];
				data.track2 = parts[2];
			}
			SpinTheBin(data);
		}

		/// <summary>
		/// Unlike 19.x, counter_acctnum keeps only the four-character counter, the BIN is taken at
		/// offset UNIT_DATA_BATTERY_LEVEL, and the service code is always field 2, so at least
		/// three fields are required.
		/// </summary>
		private void Handle86x(string message)
		{
			string[] parts = message.Split(FS_array);

			var data = new SpinTheBinData();
			data.message = message = parts[0];
			data.entryModeCode = message[3];
			data.track1Code = message[4];
			data.track2Code = message[5];
			data.reserved = message[6];
			data.counter_acctnum = message.Substring(7, 4);
			data.card_bin = message.Substring(UNIT_DATA_BATTERY_LEVEL, 6);
			data.src = parts[2];

			SpinTheBin(data);
		}
		/// <summary>
		/// Returns true only when the service code cannot be fetched and the read is aborted.
		/// Otherwise it answers the device now, or leaves the answer to stb_cardRead_EventComplete
		/// when a card-read event is raised.
		/// </summary>
		private bool SpinTheBin(SpinTheBinData data)
		{
			bool viaFallback = false;
			if (data.src == null) {
				data.src = GetVariable(RbaVar_ServiceCode, DefaultTimeout);
				if (data.src == null) {
					return AbortRead("Error fetching service code");
				}
			}

			if (data.card_bin != null) {
				char entryModeCode = data.entryModeCode;
				// Fallback lookup is allowed when a fallback is active or the entry code is
				// lowercase b/d/h, which DecodeAuthorizeEntryMode maps to RFID.
				bool allowFallback = (_msrFallback != FallbackMode.NoFallback) ||
					(entryModeCode == 'b') || (entryModeCode == 'd') || (entryModeCode == 'h');
				char cardType = _binMap.GetCardType(
					data.card_bin,
					data.src,
					_forceCardType,
					allowFallback,
					out viaFallback
				);

				// The looked-up type is used only when the forced type is '9', or when the lookup
				// gives '-' for a swipe (B/D/H); otherwise the forced type wins even when the
				// lookup succeeded.
				if ((_forceCardType == '9') ||
					((cardType == '-') &&
					 ((entryModeCode == 'B') || (entryModeCode == 'D') || (entryModeCode == 'H')))
					)
				{
					data.use_card_type = cardType;
				}
				else {
					data.use_card_type = _forceCardType;
				}
			}
			else {
				data.use_card_type = _forceCardType;
			}

			// A '-' type skips track validation and the card-read event and goes straight to the
			// reply.
			if (data.use_card_type != '-') {
				// A non-chip result reached without the fallback path means the card needed no
				// fallback, so the driver's fallback mode is reset.
				if (!viaFallback && (_msrFallback != FallbackMode.NoFallback)) {
					LogMessage(MsrLogLevel.Warning, "Fallback swipe indicates non-chip card; clearing fallback indicator");
					SetFallbackMode(MsrLib.FallbackMode.NoFallback);
				}


				if (ValidateRequestAndRaiseCardReadEvent(ref data)) {
					return false;
				}
			}

			SpinTheBin_SendResponse(ref data);
			return false;
		}
		/// <summary>
		/// Returns true when the read was aborted or a card-read event was raised, so the caller
		/// must not reply. A false return after setting use_card_type to '0' makes the reply report
		/// that the chip card will work.
		/// </summary>
		private bool ValidateRequestAndRaiseCardReadEvent(ref SpinTheBinData data)
		{
			char entryModeCode = data.entryModeCode;

			var fields = new MsrOperationEventFields();
			bool manual;
			fields.EntryMode = DecodeAuthorizeEntryMode(entryModeCode, out manual);

			string encryption = GetVariable(RbaVar_EncryptionStatus, DefaultTimeout);
			log.LogMessage(MsrLogLevel.Verbose, "Encryption mode is {0} ({1})", encryption, DecodeEncryptionMode(encryption) ?? "Unknown");
			if (encryption == "2") {
				// OnGuard
				string track2 = data.track2 ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (track2 == null) {
					return AbortRead("Track 2 retrieval timed out");
				}
				// Entry codes H, h and X are handled like an empty track 2.
				if ((track2.Length == 0) ||
					(entryModeCode == 'H') ||
					(entryModeCode == 'h') ||
					(entryModeCode == 'X')) {
					// OnGuard requires track 2, even on a fallback.  We cannot process
					// track1 only for OnGuard, we must process track2.
					LogMessage(MsrLogLevel.Warning, "OnGuard requires track 2 but only track1 was read");
					data.use_card_type = '0'; // Tell Setup that chip card will work
					return false;
				}
				TeliumSredData parsed;
				try {
					parsed = TeliumUtil.ParseTeliumSredData(new MsrLib.StringScanner(track2), fields, manual);
					// Only a successful parse reaches SetSredMacData; a throw skips it.
					SetSredMacData(_paymentState, parsed);
				}
				catch (Exception ex) {
					LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
					parsed = new TeliumSredData();
					parsed.errorMessage = ex.Message;
				}
				if (!parsed.Success) {
					data.use_card_type = '0'; // Tell Setup that chip card will work
					return false;
				}
			}
			else if (encryption == "9") {
				// Non-EMV with RSA keys
				fields.Track1Masked = data.track1 ?? GetVariable(RbaVar_Track1, DefaultTimeout);
				if (fields.Track1Masked == null) {
					return AbortRead("Track 1 retrieval timed out");
				}
				fields.Track2Masked = data.track2 ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (fields.Track2Masked == null) {
					return AbortRead("Track 2 retrieval timed out");
				}
				fields.TrackBothEncrypted = GetVariable(RbaVar_Track3, DefaultTimeout);
				if (fields.TrackBothEncrypted == null) {
					return AbortRead("Track 3 (encrypted track data) retrieval timed out");
				}

				fields.MsrType = "ingenicorba";
				fields.TrackKsn = keyId;
				fields.Encrypted = true;
				fields.EncryptionMode = EncryptionMode.RSA;
			}
			else if (encryption == "11") {
				// Non-emv with 3des keys
				fields.Track1Masked = data.track1 ?? GetVariable(RbaVar_Track1, DefaultTimeout);
				if (fields.Track1Masked == null) {
					return AbortRead("Track 1 retrieval timed out");
				}
				fields.Track2Masked = data.track2 ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (fields.Track2Masked == null) {
					return AbortRead("Track 2 retrieval timed out");
				}
				string trackdata = GetVariable(RbaVar_Track3, DefaultTimeout);
				if (trackdata == null) {
					return AbortRead("Track 3 (encrypted track data) retrieval timed out");
				}
				var ksn_data = trackdata.Split(new char[] { ':' });

				fields.MsrType = "ingenicorba";
				fields.TrackKsn = ksn_data[0];
				fields.TrackBothEncrypted = ksn_data[3];
				fields.Encrypted = true;
				fields.EncryptionMode = EncryptionMode.TripleDES;
			}
			else if (encryption == "0") {
				//unencrypted data.
				string track1 = data.track1 ?? GetVariable(RbaVar_Track1, DefaultTimeout);
				if (track1 == null) {
					return AbortRead("Track 1 retrieval timed out");
				}
				fields.Track1 = Encoding.ASCII.GetBytes(track1);
				string track2 = data.track2 ?? GetVariable(RbaVar_Track2, DefaultTimeout);
				if (track2 == null) {
					return AbortRead("Track 2 retrieval timed out");
				}
				fields.Track2 = Encoding.ASCII.GetBytes(track2);
				data.track1 = data.track2 = "";//don't let fragment try again to get this data
            }
            else {
                LogMessage(MsrLogLevel.Warning, "*** Unknown encryption mode ****");
                data.use_card_type = '0'; // Tell Setup that chip card will work
                return false;
            }

			// With the event disabled, the caller replies at once with the card type chosen in
			// SpinTheBin.
			if (_paymentOptions.EnableCardReadEvent) {
				fields.NotificationType = MsrEventNotificationType.Informational;
				fields.EventType = MsrEventType.CardRead;
				fields.TransactionAmount = _paymentOptions.TenderAmount;
				var callbacks = new CardReadEventCallbacks(CurrentOperation, logShim);

				// The data rides on the callbacks as UserData, so the completion handler can build
				// the reply after the event returns.
				callbacks.UserData = data;
				callbacks.EventComplete += stb_cardRead_EventComplete;
				fields.EventCallbacks = callbacks;

				// Set before the event is raised and cleared in stb_cardRead_EventComplete.
				_handlingCardReadEvent = true;
				OnOperationEvent(fields);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only a Complete state continues, and only if do_CardRead_EventComplete returns true; the
		/// reply then uses _forceCardType, replacing any type found by the BIN lookup.
		/// </summary>
		private void stb_cardRead_EventComplete(MsrEventInternalCallbacks obj)
		{
			var callbacks = (CardReadEventCallbacks)obj;

			_handlingCardReadEvent = false;
			if (callbacks.EventState == MsrEventState.Complete) {
				if (!do_CardRead_EventComplete(callbacks, false)) {
					return;
				}
				SpinTheBinData data = (SpinTheBinData) callbacks.UserData;
				data.use_card_type = _forceCardType;
				SpinTheBin_SendResponse(ref data);
			}
		}

		/// <summary>
		/// The reply is the header's first three characters, then the card type, then
		/// counter_acctnum. Example: header "19.B..." with type '2' and "0001" gives "19.20001".
		/// Any exception, such as a header shorter than three characters, aborts the read.
		/// </summary>
		private void SpinTheBin_SendResponse(ref SpinTheBinData data)
		{
			try {
				string response = data.message.Substring(0, 3);
				SendMessage(
					response
					+ data.use_card_type +
					data.counter_acctnum
				);
			}
			catch (Exception ex) {
				LogMessage(MsrLogLevel.Error, "Exception: {0}", ex);
				AbortRead("Internal error");
			}
		}

		void SetTransComplete()
		{
		}

		private void HandleHardReset(object message)
		{
			// Under the simobj lock, an inserted card blocks reset handling: "10.1" means the
			// customer declined the amount and cancels the read, and any other 10.x message is
			// ignored.
			lock (simobj)
			{
				if (_cardInserted)
				{
					if ((string)message == "10.1")
					{
						LogMessage(MsrLogLevel.Information, "User pressed NO to not accept amount, aborting transaction");
						AbortRead(CreateUserCancelResult("User rejected amount"));
					}
					else
					{
						LogMessage(MsrLogLevel.Verbose, "Ignoring 10.x message received while a card is inserted");
					}
					return;
				}

				// While deferral is on, the message is stored for later; a second one overwrites
				// the first, so only the latest is kept.
				if (_deferHardReset)
				{
					if (_deferredHardReset != null)
					{
						LogMessage(MsrLogLevel.Critical, "Got a second 10.x messages while one was already deferred!");
					}
					else
					{
						LogMessage(MsrLogLevel.Verbose, "Deferring ill-timed 10.x message processing until later");
					}
					_deferredHardReset = message;
					return;
				}
			}

			try
			{
				// Avoids building the log text when verbose logging is off.
				if (log.WillLog(MsrLogLevel.Verbose))
				{
					string as_text;
					if (_ignoreOneReset)
					{
						as_text = "ignore once";
					}
					else
					{
						as_text = _hardResetAction.ToString();
					}
					log.LogMessage(MsrLogLevel.Verbose, "Got HARD RESET (10.x), action is " + as_text);
				}

				// A reset flagged to be ignored is acknowledged with "11." and the flag is
				// cleared, so only that one message is skipped.
				if (_ignoreOneReset)
				{
					SendMessage("11.");
					_ignoreOneReset = false;
				}
				else
				{
					switch (_hardResetAction)
					{
						case HardResetAction.StartFallback:
							log.LogMessage(MsrLogLevel.Verbose, "10.x: Starting fallback");
							StartFallbackProcessing();
							break;

						case HardResetAction.Ignore:
							log.LogMessage(MsrLogLevel.Verbose, "10.x: No action taken");
							SetStateIdle();
							break;

						// Raises the user-cancel event before leaving the transaction state, so
						// the event reflects the payment state at the time of the cancel.
						case HardResetAction.TransactionEnd_UserCancel:
							SetTransComplete();
							log.LogMessage(MsrLogLevel.Verbose, "10.x: User cancel");
							OnOperationEvent(CreateUserCancelResult());
							ExitTransactionState();
							break;

						case HardResetAction.TransactionEnd_Complete:
							SetTransComplete();
							log.LogMessage(MsrLogLevel.Verbose, "10.x: Transaction complete, going to advertising");
							ExitTransactionState();
							break;

						case HardResetAction.GoToAdvertising:
							log.LogMessage(MsrLogLevel.Verbose, "10.x: Exiting transaction state");
							ExitTransactionState();
							break;

						// An unknown action aborts the read with a failure event and a cancel.
						default:
							log.LogMessage(MsrLogLevel.Warning, "10.x: ERROR: Unhandled case " + _hardResetAction.ToString());
							AbortRead("Unexpected message from device");
							break;
					}
				}
			}
			catch (Exception ex)
			{
				log.LogMessage(MsrLogLevel.Critical, "Internal error in HandleHardReset() request: {0}", ex);
			}
		}

		private void HandleAuthorize(object message)
		{
			try {
				HandleAuthorize((string)message);
			}
			catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "Internal error in HandleAuthorize() request: {0}", ex);
				AbortRead("Library internal error [50.x]");
			}
		}

		/// <summary>
		/// Used only for logging here. Returns null for a null value, non-integer text or any
		/// number outside 0-11; "11", for example, gives "Generic TDES".
		/// </summary>
		private static string DecodeEncryptionMode(string s)
		{
			if (s == null) {
				return null;
			}
			int x;
			if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) {
				return null;
			}
			switch (x) {
				case 0: return "Disabled";
				case 1: return "Magtek";
				case 2: return "OnGuard";
				case 3: return "EPS";
				case 4: return "Voltage TEP1";
				case 5: return "Voltage TEP2";
				case 6: return "Voltage TEP3";
				case 7: return "Monetra";
				case 8: return "MPS";
				case 9: return "RSA-OAEP";
				case 10: return "TransArmor";
				case 11: return "Generic TDES";
				default: return null;
			}
		}

		/// <summary>
		/// Uppercase B/D/H map to swiped, lowercase b/d/h to RFID, and X/T to manual with manual
		/// set to true; any other code returns null with manual false.
		/// </summary>
		private static string DecodeAuthorizeEntryMode(char entryModeCode, out bool manual)
		{
			manual = false;
			switch (entryModeCode) {
				case 'B':
				case 'D':
				case 'H':
					return EntryMode.Swiped;

				case 'b':
				case 'd':
				case 'h':
					return EntryMode.Rfid;
					
				case 'X':
				case 'T'://manual
					manual = true;
					return EntryMode.Manual;

				default:
					return null;
			}
		}
	}
}
