/*
 * Turns replies from a CPX PIN pad into steps of a payment. Each handler reads one reply type's
 * bytes or characters. Keypresses restart or cancel the read, swipe, F0 and keyed data go through
 * a BIN lookup into RequestAuthorization, and smart-card notifications switch to chip scripts or
 * to a swipe fallback. _inReadState decides whether swipe and key replies are acted on at all, and
 * _authorizing, _msrFallbackMode, _removeCardReason and _cardSwipeData carry decisions from one
 * handler to the next. The 69 handler keeps the PIN block and starts a MAC script, and the 64
 * handler takes an 8-character MAC and requests authorization. Session keys are saved to lane
 * config as one comma-separated string and read back in the same field order.
 */
using System;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using MsrTypes = MsrLib;
using System.Text;
using ZalroNo;

namespace ObviRia
{
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IArgvBuilderVariableProvider
    {
        #region Properties, fields, type definitions

        /// <summary>
        /// On attach, when keys are needed, persisted session keys are tried first; if they can't
        /// be loaded, _tryToLoadPersistedSessionKeys records that loading is still pending. The
        /// idle and script threads are started before the idle script runs, and the base class is
        /// notified last.
        /// </summary>
        public override void DeviceAttached()
        {
            if (_keysNeeded && !LoadPersistedSessionKeys())
            {
                 _tryToLoadPersistedSessionKeys = true;
            }

            idle_thread.Start();
            script_thread.Start();
            RunIdleScript();
            base.DeviceAttached();
        }

        /// <summary>
        /// Signals _shutdownSignal so anything waiting on it can stop, then disposes the device and
        /// nulls it; the null checks let a second Dispose call pass without touching disposed
        /// objects.
        /// </summary>
        public override void Dispose()
        {
            if (_shutdownSignal != null) {
                _shutdownSignal.Set();
            }
            if (dev != null) {
                dev.Dispose();
                dev = null;
            }
        }

        /// <summary>
        /// Builds a failure event that carries only the event type and a message; this overload
        /// leaves ErrorMessage null.
        /// </summary>
        private MsrInputEventFields CreateFailureResult(MsrLib.OldMsrEventType res)
        {
            return CreateFailureResult(res, null);
        }

        private MsrInputEventFields CreateFailureResult(MsrLib.OldMsrEventType res, string errorMessage)
        {
            return new MsrInputEventFields {
                EventType = res,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// Builds a PaymentCancel event carrying the cancel reason; this overload leaves
        /// ErrorMessage null.
        /// </summary>
        private MsrInputEventFields CreateCancelResult(MsrLib.PaymentCancelReason reason)
        {
            return CreateCancelResult(reason, null);
        }

        private MsrInputEventFields CreateCancelResult(MsrLib.PaymentCancelReason reason, string errorMessage)
        {
            return new MsrInputEventFields {
                EventType = OldMsrEventType.PaymentCancel,
                PaymentCancelReason = reason,
                ErrorMessage = errorMessage
            };
        }

        #endregion Properties, fields, type definitions

        #region Message handlers

        #region 58

        /// <summary>
        /// Entry point taking an untyped message; the cast throws InvalidCastException if the
        /// message isn't a byte array.
        /// </summary>
        private void Handle58Reply(object message)
        {
            Handle58Reply((byte[])message);
        }

        private void Handle58Reply(byte[] message)
        {
            // Replies that arrive outside a read (for example during EMV processing or after
            // authorization begins) are dropped without any action.
            if (!_inReadState) {
                return;
            }

            CpxInputType input = ParseCpx58Mode1Response(message);
            switch (input) {
                case CpxInputType.F1Key:
                    log.LogMessage(MsrLogLevel.Information, "CPX 58 reports F1 key pressed, failing all MSR read attempts");
                    // Raising the attempt counter to int.MaxValue is how, per the log text, all
                    // remaining swipe attempts are failed before the read script is run again.
                    _readAttempts = int.MaxValue;
                    RunReadScript();
                    break;
                case CpxInputType.CancelKey:
                    log.LogMessage(MsrLogLevel.Information, "CPX 58 reports red X pressed, aborting transaction");
                    TerminatePayment(CreateCancelResult(PaymentCancelReason.UserCancel));
                    break;
                case CpxInputType.None:
                    break;
                case CpxInputType.OblivionKey:
                case CpxInputType.CorrectKey:
                case CpxInputType.EnterKey:
                    // No point in restarting the entire read, the track 2 data we want has been grabbed already and is behind this keypress
                    log.LogMessage(MsrLogLevel.Verbose, "CPX 58 reports input event {0}, retrying read", input);
                    RunReadScript();
                    break;
                // Any other parsed input value ends the payment as an InternalError whose message
                // is "58 error: " followed by the enum name.
                default:
                    log.LogMessage(MsrLogLevel.Verbose, "CPX 58 malfunction {0}, aborting", input);
                    TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "58 error: " + input.ToString()));
                    break;
            }
        }

        #endregion 58

        #region 64

        private void Handle64Reply(byte[] message)
        {
            // The status is the character at byte 3; only '0' counts as success, so for example
            // '2' ends the payment with "64 error: 2".
            char status_code = (char)message[3];
            if (status_code != '0') {
                log.LogMessage(MsrLogLevel.Error, "64.x command failed with status code " + status_code);
                TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "64 error: " + status_code.ToString()));
                return;
            }

            // The MAC is the 8 ASCII characters at bytes 4 to 11 of the reply.
            string mac = Encoding.ASCII.GetString(message, 4, 8);

            _paymentState.MacValue = mac;
            _cardSwipeData.Mac = mac;
            // The sequence number and the amounts are copied into the swipe data kept by the PIN
            // step, so the authorization request carries the MAC alongside them.
            _cardSwipeData.PosSeqNum = _paymentState.InteracSequenceNumber;
            _cardSwipeData.TransactionAmount = _finalPaymentAmount;
            _cardSwipeData.CashBackAmount = _cashbackAmount;
            _cardSwipeData.TipAmount = _tipAmount;
            RequestAuthorization(_cardSwipeData);
        }

        #endregion

        #region 69

        private void Handle69Reply(byte[] message)
        {
            // Status is again the character at byte 3; '3', '4' and '5' map to cancel reasons and
            // every other non-zero value to an InternalError such as "69.x status 9".
            char status_code = (char)message[3];
            if (status_code != '0') {
                log.LogMessage(MsrLogLevel.Verbose, "CPX 69 reports status {0}", status_code);
                MsrInputEventFields f;
                switch (status_code) {
                    case '3':
                    case '4':
                        // F1 or red X key, respectively: corresponds to user cancel
                        f = CreateCancelResult(PaymentCancelReason.UserCancel);
                        break;
                    case '5':
                        // timeout
                        f = CreateCancelResult(PaymentCancelReason.Timeout);
                        break;
                    default:
                        f = CreateFailureResult(OldMsrEventType.InternalError, "69.x status " + status_code);
                        break;
                }

                TerminatePayment(f);
                return;
            }

            // The PIN block is the 16 ASCII characters starting at byte 6; track 2 is copied into
            // the payment state before the MAC calculation script is started, so the state holds
            // both.
            _cardSwipeData.PinBlock = Encoding.ASCII.GetString(message, 6, 16);
            _paymentState.Track2 = _cardSwipeData.Track2;

            // The MAC calculation runs as a one-command background script that calls
            // SendInteracMacCalculateCommand.
            RunBackgroundScript("GetInteracMac", new CpxScriptCommand[] {
                new CpxDelegateScriptCommand("CalculateInteracMac()", SendInteracMacCalculateCommand, -1)
            });
        }

        #endregion

        #region F0

        private void HandleF0Reply(object message)
        {
            HandleF0Reply((byte[])message);
        }

        /// <summary>
        /// Records one failed swipe: marks that a strip read was tried, counts the attempt, and
        /// reruns the read script, which sees the new count.
        /// </summary>
        private void MagReadFailed()
        {
            _stripReadAttempted = true;
            _readAttempts++;
            RunReadScript();
        }

        /// <summary>
        /// Decodes F0 encoding of track2 data into normal ASCII.
        /// </summary>
        /// <param name="count">byte count of input</param>
        /// <returns></returns>
        private static byte[] DecodeF0Track2(byte[] buffer, int offset, int count)
        {
            // Each input byte becomes one output byte with 0x30 ORed in, so low values become
            // ASCII digits: 0x05 gives 0x35 ('5') and 0x0D gives 0x3D ('='). The output has
            // exactly count bytes.
            byte[] res = new byte[count];
            int i = 0;
            while (count > 0) {
                byte b = buffer[offset];
                res[i++] = (byte)(b | 0x30);
                count--;
                offset++;
            }
            return res;
        }

        private static byte[] DecodeF0Track1(byte[] buffer, int offset, int count)
        {
            // Each input byte is shifted up by 32 into printable ASCII: 0x00 gives a space and
            // 0x21 gives 0x41 ('A'). The byte cast wraps any value above 223.
            byte[] res = new byte[count];
            int i = 0;
            while (count > 0) {
                byte b = buffer[offset];
                res[i++] = (byte)(b + 32);
                count--;
                offset++;
            }
            return res;
        }

        private void HandleF0Reply(byte[] message)
        {
            // Byte 5 selects the F0 message kind; only MSR and smart-card messages are handled,
            // and any other kind is ignored.
            CpxCommManager.F0MessageType msgType = (CpxCommManager.F0MessageType)message[5];
            if (msgType == CpxCommManager.F0MessageType.Msr) {
                if (!_inReadState) {
                    return;
                }

                // The MSR layout from byte 6 is: track 2 status, track 2 length, track 2 data,
                // track 1 status, then track 1 length and data. For example 00 03 01 02 03 00 ...
                // decodes track 2 as "123" and then reads track 1's status.
                int i = 6;

                byte track2Status = (byte)message[i++];
                // A bad track 2 status counts as a failed read, and track 1 isn't looked at.
                if (track2Status != 0) {
                    log.LogMessage(MsrLogLevel.Warning, "F0: track 2 status = 0x{0:x2}", track2Status);
                    MagReadFailed();
                    return;
                }

                int track2Len = (int)message[i++];
                MsrInputEventFields evt = new MsrInputEventFields();
                if (track2Len > 0) {
                    evt.Track2 = (SecretString)DecodeF0Track2(message, i, track2Len);
                    i += track2Len;
                }

                // A bad track 1 status is only logged; its length byte is then not read, and the
                // swipe goes on with track 2 alone.
                byte track1Status = (byte)message[i++];
                if (track1Status != 0) {
                    log.LogMessage(MsrLogLevel.Warning, "F0: track 1 status = 0x{0:x2}", track1Status);
                } else {
                    int track1Len = (int)message[i++];
                    if (track1Len > 0) {
                        evt.Track1 = (SecretString)DecodeF0Track1(message, i, track1Len);
                        i += track1Len;
                    }
                }

                // Cleartext tracks are wrapped as SRED data so that F0 swipes take the same
                // HandleSwipeData path as 6I swipes.
                TeliumSredData sredData = TeliumSredData.FromCleartext(evt.Track1, evt.Track2);
                Parse6IResult parseRes = new Parse6IResult(sredData, evt);
                HandleSwipeData(parseRes);
            } else if (msgType == CpxCommManager.F0MessageType.SmartCard) {
                // Setting _scMessageReceived releases anything waiting for a smart-card reply
                // before the reply is processed.
                _scMessageReceived.Set();

                // We sent the command; the reply doesn't contain the command, thankfully.
                CpxMsrDevice.SmartCardCmdType cmd = (CpxMsrDevice.SmartCardCmdType)dev.LastSmartCardCommand;

                log.LogMessage(MsrLogLevel.Verbose, "SC message: {0}, status = 0x{1:x2}, data = {2}",
                    cmd,
                    message[6],
                    HexUtil.HexFromBytes(message, 7, message.Length - 7)
                );

                switch (cmd) {
                    case SmartCardCmdType.PowerOffWaitRemove:
                    // After a removal, _removeCardReason set by PromptForCardRemoval decides what
                    // follows: the fallback swipe script or the idle screen.
                    case SmartCardCmdType.WaitRemove: {
                        _cardInserted = false;
                        switch (_removeCardReason) {
                            case RemoveCardReason.MsrFallback:
                                // Reads are re-enabled before the fallback script runs, so swipe
                                // replies that arrive during it are handled.
                                _inReadState = true;
                                RunBackgroundScript("FallbackScript", _configuration.Read.FallbackScript);
                                break;
                            case RemoveCardReason.TransactionEnd:
                                RunIdleScript();
                                break;
                            default:
                                // This wasn't any kind of card removal scenario we know how to handle
                                log.LogMessage(MsrLogLevel.Warning, "Got SC removal notification, but _removeCardReason == {0}!", _removeCardReason.ToString());
                                break;
                        }
                        break;
                    }
                    case SmartCardCmdType.WaitInsertPowerUpATR: {
                        // Hooray, a card! Hope you like EMV!
                        if (_inReadState) {
                            _cardInserted = true;
                            _inReadState = false;
                            CpxEngineScript script = new CpxEngineScript("EmvStartScript",
                                new CpxEngineMessageHandler(EmvStateMessageHandler),
                                _configuration.Read.EmvStartScript
                            );
                            RunEngineScript(script);
                        } else {
                            log.LogMessage(MsrLogLevel.Information, "Got SC insert notification, but inReadState == false!");
                        }
                        break;
                    }
                    case SmartCardCmdType.WaitInsert: {
                        // An insert reported by WaitInsert while reading leads to a swipe fallback
                        // with reason EmvNotSupported and mode BrandNotPresent.
                        if (_inReadState) {
                            // Hrm... apparently the chip doesn't talk EMV - bummer.
                            DoMsrFallback(MsrFallbackReasonCode.EmvNotSupported, FallbackMode.BrandNotPresent, null);
                        } else {
                            log.LogMessage(MsrLogLevel.Information, "Got SC insert notification, but inReadState == false!");
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Performs a MSR fallback.
        /// </summary>
        /// <returns>true if fallback taken, false otherwise</returns>
        private bool DoMsrFallback(MsrFallbackReasonCode reason, FallbackMode mode, string reasonDesc)
        {
            // WaitOne(0) only tests the cancel event without blocking; if a cancel is already
            // signalled, this reports true without prompting, so callers treat the card as
            // handled.
            if (_cancelPayment.WaitOne(0, false)) {
                return true;
            }

            // Once authorization has begun or a host response exists, no fallback is offered.
            if (_authorizing || _authResponseData != null) {
                LogMessage(MsrLogLevel.Verbose, "Not performing fallback, we already tried going online");
                return false;
            }

            // A null _aidProperties (no application selected, or a swipe path that cleared it)
            // allows fallback; only a selected AID with EnableFallback false blocks it.
            if (_aidProperties != null && !_aidProperties.EnableFallback) {
                LogMessage(MsrLogLevel.Verbose, "Not performing fallback, app selection succeeded and AID {0} has EnableFallback = false", _aidProperties.AID);
                return false;
            }

            ZalroNo.Message.PINPadMessageID msgId;
            MsrLogLevel logLevel;
            // The reason chooses both the log level and the second display line: chip or EMV
            // malfunctions show CARD_ERROR at Error level, EmvNotSupported shows NOT_SUPPORTED at
            // Verbose level, and every other reason uses NONE at Warning level.
            switch (reason) {
                case MsrFallbackReasonCode.ChipMalfunction:
                case MsrFallbackReasonCode.EmvCodeMalfunction:
                    logLevel = MsrLogLevel.Error;
                    msgId = ZalroNo.Message.PINPadMessageID.CARD_ERROR;
                    break;
                case MsrFallbackReasonCode.EmvNotSupported:
                    logLevel = MsrLogLevel.Verbose;
                    msgId = ZalroNo.Message.PINPadMessageID.NOT_SUPPORTED;
                    break;
                default:
                    logLevel = MsrLogLevel.Warning;
                    msgId = ZalroNo.Message.PINPadMessageID.NONE;
                    break;
            }

            log.LogMessage(logLevel, "Falling back to swipe read because: " + reason.ToString()
                + " (" + reasonDesc + ")");
            SetFallbackMode(mode);

            // Reading and chip mode are turned off here; reading is only turned back on when the
            // F0 removal reply arrives with reason MsrFallback.
            _inReadState = false;
            _chipMode = false;

            // The four lines are a blank line, the reason text, then the remove-card and
            // use-stripe prompts.
            PromptForCardRemoval(RemoveCardReason.MsrFallback,
                CpxBlankLine,
                GetCpxText(msgId),
                GetCpxText(ZalroNo.Message.PINPadMessageID.REMOVE_CARD),
                GetCpxText(ZalroNo.Message.PINPadMessageID.USE_MAG_STRIPE)
            );

            return true;
        }

        /// <summary>
        /// Sets the device fallback mode and the payment state's FallbackReason to the same value;
        /// the WillLog check skips building the log string when Debug3 is off.
        /// </summary>
        private void SetFallbackMode(FallbackMode mode)
        {
            // We should only set FallbackReason to Undetermined (i.e. disallowed / no fallback)
            // when bailing out of the transaction (e.g. user cancel), and never more than once.
            if (log.WillLog(MsrLogLevel.Debug3)) {
                log.LogMessage(MsrLogLevel.Debug3, "Setting fallback mode to {0}", mode.ToString());
            }
            _paymentState.FallbackReason = _msrFallbackMode = mode;
        }

        #endregion

        #region 6I

        private void Handle6IReply(object message)
        {
            Handle6IReply((byte[])message);
        }

        /// <summary>
        /// Unlisted status characters return null, which then becomes a null ErrorMessage on the
        /// failure event.
        /// </summary>
        private static string Decode6IStatus(char status)
        {
            switch (status) {
                case '1': return "Invalid Command";
                case '2': return "Encryption Key Not Loaded";
                case '5': return "Timeout";
                default: return null;
            }
        }

        /// <summary>
        /// Acts only in _interacMode with lscarddata present. It builds ESC, 'v', a length of at
        /// least two digits, then the data; a 24-character value gives "\x1bv24" followed by the
        /// value, and a length of 123 would print as "123".
        /// </summary>
        private void SetTrack2SredMac(TeliumSredData sredData)
        {
            if (_interacMode && sredData.lscarddata != null) {
                string srcTrack2SredMac = sredData.lscarddata;

                // Note: the \x1b may get munged on the host side - if this happens, use a
                // C0 control pic (0xc0) instead.
                StringBuilder sb = new StringBuilder(4 + srcTrack2SredMac.Length);
                string dst = sb.Append('\x1b')
                    .Append('v')
                    .Append(srcTrack2SredMac.Length.ToString("00"))
                    .Append(srcTrack2SredMac)
                    .ToString();
                _paymentState.Track2SredMac = Encoding.ASCII.GetBytes(dst);
            }
        }

        private void Handle6IReply(byte[] message)
        {
            // The scanner starts at index 3, so the first character read is the status that
            // follows the 3-character header.
            String str = Encoding.GetString(message);
            StringScanner ss = new StringScanner(str, 3);

            char s = ss.ReadChar();
            // Statuses '6', '7' and '8' are track read errors and count as one failed swipe
            // attempt.
            switch (s) {
                case '6':
                case '7':
                case '8':
                    log.LogMessage(MsrLogLevel.Information,
                        "CPX 6I reports track read error ({0})",
                        s
                    );
                    MagReadFailed();
                    break;
                case '0':
                    // if nothing left, must be a timeout or keypress. Ignore and keep waiting. Only swipes return nothing
                    if (ss.CharsLeft == 0) {
                        break;
                    }

                    // We're doing stuff, definitely no smarty-card
                    CancelSmartCardCommand();

                    // The track count is three decimal digits; int.Parse throws if they aren't
                    // digits, and the exception leaves this handler. A count of 1 means the reply
                    // holds a keypress instead of tracks.
                    string numberOfTracksStr = ss.ReadString(3);
                    int numberOfTracks = int.Parse(numberOfTracksStr);
                    if (numberOfTracks == 1) {
                        // Must be a keypress
                        char keyPressed = ss.ReadChar();
                        switch (keyPressed) {
                            case 'A': // F1 key
                                log.LogMessage(MsrLogLevel.Information, "CPX 6I reports F1 key pressed, failing all MSR read attempts");
                                _readAttempts = int.MaxValue;
                                RunReadScript();
                                break;
                            case 'D': // Clear
                                log.LogMessage(MsrLogLevel.Information, "CPX 6I reports red X pressed, aborting transaction");
                                TerminatePayment(CreateCancelResult(PaymentCancelReason.UserCancel));
                                break;
                            default:
                                // Retry read for any other key
                                log.LogMessage(MsrLogLevel.Verbose, "CPX 6I reports key {0} pressed, retrying read", keyPressed);
                                RunReadScript();
                                break;
                        }
                        break;
                    }

                    // found some number of tracks - should always be 2, sometimes 3
                    Parse6IResult result = ParseSredSwipeOutput(ss);
                    if (result.evtFields != null) {
                        HandleSwipeData(result);
                    } else {
                        log.LogMessage(MsrLogLevel.Error, "Parse6IReply did not know how to handle the message we got!");
                        TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, result.sredData.errorMessage ?? "6I Reply Parse Error"));
                    }
                    break;
                default:
                    log.LogMessage(MsrLogLevel.Information,
                        "CPX 6I reports other error ({0})",
                        s
                    );
                    // Non-zero statuses not listed above end the payment as InternalError, with
                    // the text from Decode6IStatus or null.
                    TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, Decode6IStatus(s)));
                    break;
            }
        }

        /// <summary>
        /// Replaces the stored AID properties (the swipe path passes null, which clears any earlier
        /// selection) and copies the card type flags. _interacMode is only ever switched on here,
        /// never off.
        /// </summary>
        private void SetCardType(CardTypeDefinition type, AIDPropertiesEx aidProperties)
        {
            _aidProperties = aidProperties;
            _paymentState.CardTypeFlags = type.Flags;
            if (type.InteracCard) {
                // Enable Debit API features if supported by the host
                _paymentState.InteracMode = _interacMode = true;
            }
        }

        /// <summary>
        /// Handles a parsed swipe: BIN lookup, Luhn and chip rules, SRED MAC, language, then either
        /// the amount/tip helper script or a direct authorization request.
        /// </summary>
        private void HandleSwipeData(Parse6IResult result)
        {
            TeliumSredData sredData = _sredData = result.sredData;
            // The BIN map is keyed by the first six PAN digits and the service code; a null entry
            // means no match.
            BinMapEntry entry = _configuration.LookupBin(sredData.first6, sredData.serviceCode);

            _paymentState.PANMasked = sredData.maskedpan;
            result.evtFields.CardType = GetCardType(entry);

            if (entry != null) {
                LogMessage(MsrLogLevel.Debug1, "Card configuration: [{3}] RequireChip = {0} CardTypeCode = {1} Flags = {2}",
                    entry.RequireChip, entry.CardType.CardTypeCode, entry.CardType.Flags, entry.CardType.TypeName);

                // When the matched card type demands a Luhn pass and the PAN fails it, the swipe
                // is treated as a failed read, not rejected outright.
                if ((entry.CardType.Flags & CardTypeFlags.LuhnCheck) != 0 && !sredData.mod10ok) {
                    LogMessage(MsrLogLevel.Information, "Card config mandates Luhn check pass and this card didn't, treating as failed read");
                    MagReadFailed();
                    return;
                }

                // A chip-required card swiped while fallback is still disallowed is sent back to
                // the chip; its fields are kept in _swipeFallbackFields and the insert script
                // runs. Once a fallback mode is set, the swipe is accepted.
                if (entry.RequireChip) {
                    if (_msrFallbackMode == FallbackMode.NoFallback) {
                        // This is a BIN map entry that means we can't swipe it, i.e. PayPass chip
                        // - put it back in the ICC and let it do its thing

                        _swipeFallbackFields = result.evtFields;
                        RunBackgroundScript("RequireInsertScript", _configuration.Read.RequireInsertScript);
                        return;
                    }
                } else {
                    // A card configured as non-chip switches fallback to NoFallback, so it never
                    // counts as a fallback swipe.
                    if (entry.ChipMode == ChipMode.NonChip) {
                        SetFallbackMode(FallbackMode.NoFallback);
                    }
                }

                SetCardType(entry.CardType, null);
            } else {
                // With no BIN entry, the card type flags and _interacMode keep whatever values
                // they already had.
                LogMessage(MsrLogLevel.Warning, "No BIN map entry found for card, attempting to use sane defaults");
            }

            _paymentState.CardEntryMode = CardEntryMode.swiped;
            _chipMode = false;

            // The SRED MAC header is only built for encrypted swipe data.
            if (sredData.cryptflag) {
                SetTrack2SredMac(sredData);
            }

            // True when either tip or cashback prompting is flagged; for example, flags holding
            // only PromptForCashback still give true.
            bool promptForTip = ((_paymentState.CardTypeFlags & (CardTypeFlags.PromptForTip | CardTypeFlags.PromptForCashback)) != 0);
            if (_interacMode || promptForTip) {
                if (_interacMode) {
                    // Handling debit: check language code provided by card track 2, and switch device language if set
                    if (sredData.languageCode == "01") {
                        SetPaymentLanguage(TxnObject.Language.English);
                    } else if (sredData.languageCode == "02") {
                        SetPaymentLanguage(TxnObject.Language.French);
                    }
                }

                // The swipe fields are stored here because swipe_amount_OperationComplete finishes
                // the authorization from _cardSwipeData after the amount script.
                _cardSwipeData = result.evtFields;

                CashbackTipConfirmAmountHelper helper = new CashbackTipConfirmAmountHelper(this);
                helper.OperationComplete += swipe_amount_OperationComplete;
                RunEngineScript(helper.GetFirstScript());
                return;
            }

            // Without debit mode or tip/cashback prompting, the swipe goes straight to
            // authorization with the final amount.
            result.evtFields.TransactionAmount = _finalPaymentAmount;
            RequestAuthorization(result.evtFields);
        }

        /// <summary>
        /// Runs when the amount/tip helper ends. Only EnterKey continues; UserCancel, CorrEmpty,
        /// CancelKey and CorrectKey cancel as user cancel, and any other input ends as
        /// InternalError named after the input.
        /// </summary>
        void swipe_amount_OperationComplete(IMessageHandlerApi engine, ref CpxMessageResult result, CashbackTipConfirmAmountHelper helper)
        {
            if (helper.InputType != CpxInputType.EnterKey) {
                MsrInputEventFields x;
                switch (helper.InputType) {
                    case CpxInputType.UserCancel:
                    case CpxInputType.CorrEmpty:
                    case CpxInputType.CancelKey:
                    case CpxInputType.CorrectKey:
                        x = CreateCancelResult(PaymentCancelReason.UserCancel);
                        break;
                    default:
                        x = CreateFailureResult(MsrLib.OldMsrEventType.InternalError, helper.InputType.ToString());
                        break;
                }

                TerminatePayment(x);
                return;
            }

            if (_interacMode) {
                // Assumes TableSelect/AmountConfirm are always before OnlinePin in list in XML file!
                CpxEngineScript script = new CpxEngineScript("InteracOnlinePin",
                    new CpxEngineMessageHandler(ReadCardStateMessageHandler),
                    new CpxScriptCommand[] {
                        new CpxDelegateScriptCommand("PromptForPin()", PromptForPin, -1)
                    }
                );
                // In debit mode the PIN prompt script replaces the current script through result
                // as a tail call, and authorization waits for the 69 and 64 replies.
                result = CpxMessageResult.TailCall(script);
            } else {
                // Otherwise the amounts gathered by the helper are copied in and authorization is
                // requested at once.
                _cardSwipeData.TransactionAmount = _finalPaymentAmount;
                _cardSwipeData.CashBackAmount = _cashbackAmount;
                _cardSwipeData.TipAmount = _tipAmount;
                RequestAuthorization(_cardSwipeData);
            }
        }

        /// <summary>
        /// Never throws. A parse that reports failure, or any exception, returns a null event with
        /// SRED data that may hold an errorMessage for the caller to report.
        /// </summary>
        private Parse6IResult ParseSredSwipeOutput(StringScanner ss)
        {
            try {
                MsrInputEventFields evt = new MsrInputEventFields();
                TeliumSredData sredData = TeliumUtil.ParseTeliumSredData(ss, evt, false /* Read Track 2 Only */);
                if (!sredData.Success) {
                    evt = null;
                }
                return new Parse6IResult(sredData, evt);
            } catch (Exception ex) {
                TeliumSredData sredData = new TeliumSredData();
                LogMessage(MsrLogLevel.Error, "Unhandled exception parsing SRED swipe output: {0}", ex);
                sredData.errorMessage = "Error parsing SRED swipe output";
                return new Parse6IResult(sredData, null);
            }
        }

        #endregion

        #region 6K

        private void Handle6KReply(object message)
        {
            Handle6KReply((byte[])message);
        }

        /// <summary>
        /// Maps 6K status characters to failure text; unlisted characters give null.
        /// </summary>
        private static string Decode6KStatus(char status)
        {
            switch (status) {
                case '1': return "6K Failure";
                case '2': return "Encryption key not loaded";
                case '3': return "Range error";
                case '7': return "MAC mismatch";
                default: return null;
            }
        }

        private void Handle6KReply(byte[] message)
        {
            string str = Encoding.GetString(message);
            StringScanner ss = new StringScanner(str, 3);

            // Begin parsing after STX/length.
            ss.Offset = 3;

            // '6' resets the attempt count to 0 and restarts the read, '4' cancels as a user
            // cancel, '0' goes on to parse, and any other status ends as InternalError.
            char status = ss.ReadChar();
            switch (status) {
                case '6':
                    log.LogMessage(MsrLogLevel.Information, "CPX 6K reports oblivion backspace, restarting transaction");
                    _readAttempts = 0;
                    RunReadScript();
                    return;
                case '4':
                    log.LogMessage(MsrLogLevel.Information, "CPX 6K reports red X pressed, aborting transaction");
                    TerminatePayment(CreateCancelResult(PaymentCancelReason.UserCancel));
                    return;
                case '0':
                    break;
                default:
                    log.LogMessage(MsrLogLevel.Information,
                        "CPX 6I reports other error ({0})",
                        status
                    );
                    TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, Decode6KStatus(status)));
                    return;
            }

            // Fixed-width fields: 6 PAN characters, then 4 expiry characters, then a 2-digit track
            // 2 length.
            string track2Pan = ss.ReadString(6);
            string track2ExpDate = ss.ReadString(4);

            // Track2 character length minus ';' '=' and LRC, doesn't count 'B' on end-of-data. 10 chars for manual swipe.
            string numLengthStr = ss.ReadString(2);
            int length = int.Parse(numLengthStr);
            // The length minus 10 is the number of zeros put back into the masked track; a length
            // of 16 gives 6 zeros. A length below 10 gives a negative count, and new string then
            // throws.
            int numberOfZerosInsertedForEntryAssist = length - 10;

            // Separator '='
            ss.ReadChar();
            string track2ServiceCode = ss.ReadString(4);

            // Discretionary Data: should be '=999' since CPX must be configured to read thusly
            string track2EndSentinel = ss.ReadString(3);

            // Separator: should be 'B' since CPX must be configured to read dis way too
            ss.ReadChar();

            // Protocol ID: only parse if it's 'B', which it should be since CPX must be configured to do the same as the 'B' sep
            char protocolId = ss.ReadChar();

            // Keyed entry is reported as manual entry, with a card type taken from the BIN map
            // using the PAN prefix and the 3-character field read above.
            MsrInputEventFields result = new MsrInputEventFields();
            result.EventType = MsrLib.OldMsrEventType.Authorize;
            result.EntryMode = MsrLib.EntryMode.Manual;
            result.CardType = GetCardType(track2Pan, track2EndSentinel);

            _paymentState.CardEntryMode = CardEntryMode.keyed;

            // Plaintext
            if (protocolId == '0') {
                // Protocol '0' carries a 2-digit length and then that many characters, read as a
                // SecretString into Track2; a length of 00 leaves Track2 null.
                string pinBlockLen = ss.ReadString(2);
                int len = int.Parse(pinBlockLen);
                SecretString pinBlock = null;
                if (len > 0) {
                    pinBlock = ss.ReadSecretString(len);
                    result.Track2 = pinBlock;
                }

                // LRC
                ss.ReadChar();
                RequestAuthorization(result);
                return;
            }

            // 'encrypted at the key entry device using Derived Unique Triple DES algorithm'
            // Data format identical to EDC Protocol Type 1 except KSN is 24 chars instead of 21.
            if (protocolId == '1') {
                string encryptionHeader = new string('0', numberOfZerosInsertedForEntryAssist);

                // Only encryption type 'B' is parsed and sent for authorization.
                char track2EncryptionType = ss.ReadChar();
                if (track2EncryptionType == 'B') {
                    // The key serial number comes in two parts of 20 and 4 characters, joined into
                    // 24 characters for Ksn.
                    string ksn1 = ss.ReadString(20);
                    string ksn2 = ss.ReadString(4);

                    // Three fields follow, each with a 2-digit decimal length: the track 2 cipher,
                    // a comm file indicator and data; the last two are read so the scanner reaches
                    // the LRC.
                    string track2CipherLenStr = ss.ReadString(2);
                    int track2CipherLen = int.Parse(track2CipherLenStr);
                    string track2Cipher = ss.ReadString(track2CipherLen);

                    string commFileIndicatorLenStr = ss.ReadString(2);
                    int commFileIndicatorLen = int.Parse(commFileIndicatorLenStr);
                    string commFileIndicator = ss.ReadString(commFileIndicatorLen);

                    string dataLenStr = ss.ReadString(2);
                    int dataLen = int.Parse(dataLenStr);
                    string data = ss.ReadString(dataLen);

                    // LRC
                    ss.ReadChar();

                    result.Ksn = ksn1 + ksn2;
                    // The masked track is the PAN prefix, the inserted zeros, the expiry, '=', the
                    // service code field and the 3-character sentinel field, so its shape matches
                    // the track length reported by the device.
                    result.Track2Masked = track2Pan + encryptionHeader + track2ExpDate + '=' + track2ServiceCode + track2EndSentinel;
                    result.Track2Encrypted = track2Cipher;
                    result.MsrType = "ingenico";
                    result.EncryptionMode = "onguard";
                    result.Encrypted = true;

                    RequestAuthorization(result);
                }

                return;
            }
        }

        #endregion

        #endregion Message handlers

        /// <summary>
        /// Looks up the BIN map with the two keys as given and maps the entry to a card type name.
        /// </summary>
        private string GetCardType(string first6, string src)
        {
            // At least in the SRED case, each API reply should include track 2 data,
            // and our superset of valid results is the union of the BIN map with the
            // AIDs, using track 2 data as a lookup key. Right now, there's nothing
            // ensuring the field used is the same for both data sources; this appears
            // to be a coincidence.

            // The AID lookup happens at app selection, tho...

            BinMapEntry entry = _configuration.LookupBin(first6, src);
            return GetCardType(entry);
        }

        /// <summary>
        /// Returns null for no entry, no card type, a code longer or shorter than one character, or
        /// '*'; any other single-character code is turned into a name by
        /// RbaMsrDevice.GetPaymentTypeName.
        /// </summary>
        private string GetCardType(BinMapEntry entry)
        {
            if (entry == null) {
                return null;
            }
            if (entry.CardType == null) {
                return null;
            }
            if (entry.CardType.CardTypeCode.Length == 1) {
                char cardType = entry.CardType.CardTypeCode[0];
                if (cardType == '*') {
                    // Just use the default behavior
                    return null;
                }
                return RbaMsrDevice.GetPaymentTypeName(cardType);
            }
            return null;
        }

        /// <summary>
        /// Called from message handler when an MSR data block is received.
        /// </summary>
        /// <param name="f"></param>
        private void RequestAuthorization(MsrInputEventFields f)
        {
            // Clearing _inReadState stops further swipe and key replies, and _authorizing blocks
            // later fallback in DoMsrFallback.
            _inReadState = false;
            _authorizing = true;

            f.EventType = MsrLib.OldMsrEventType.Authorize;
            // Amounts are always overwritten from the device's fields, whatever the caller put
            // into f.
            f.TransactionAmount = this._finalPaymentAmount;
            f.CashBackAmount = this._cashbackAmount;
            f.TipAmount = this._tipAmount;

            // Chip data, when present, is parsed into the same event before state is attached.
            if (f.ChipData != null) {
                MsrLibUtil.ParseChipData(f, f.ChipData);
            }

            f.State = _paymentState;
            f.FallbackReason = _msrFallbackMode;

            // BeforeAuthorize runs only when host support exists, and it runs before account type,
            // card type and fallback reason are copied back to _paymentState, so any change it
            // makes to f's card type or fallback reason reaches the payment state.
            if (_hostSupport != null) {
                BeforeAuthorize(f);
            }

            _paymentState.AccountType = f.AccountType = _accountType;
            _paymentState.FreewayCardType = f.CardType;
            _paymentState.FallbackReason = f.FallbackReason;

            // The success script is started before the payment input event is raised.
            CpxEngineScript script = new CpxEngineScript("SuccessScript",
                new CpxEngineMessageHandler(EmvStateMessageHandler),
                _configuration.Read.SuccessScript
            );
            RunEngineScript(script);

            RaisePaymentInput(f);
        }

        /// <summary>
        /// Gets a translated (as per the current payment language) string from B2PEngine.
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        private string GetCpxText(ZalroNo.Message.PINPadMessageID messageId)
        {
            // Looks up display text by message id in the current payment language.
            return ZalroNo.Message.GetPINPadText(messageId, _language);
        }

        /// <summary>
        /// Gets a translated (as per the current payment language) string from B2PEngine.
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        private string GetCpxText(string messageId)
        {
            // Same lookup as above, keyed by a string message id.
            return ZalroNo.Message.GetPINPadText(messageId, _language);
        }

        /// <summary>
        /// Populates a card removal script.
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="line3"></param>
        /// <param name="line4"></param>
        /// <returns></returns>
        private CpxScriptCommand[] CreatePromptForCardRemovalScript(string line1, string line2, string line3, string line4)
        {
            // Builds a DISP.C command with the four lines separated by the 0x1C field separator
            // character.
            string disp_cmd = String.Format("DISP.C\u001C{0}\u001C{1}\u001C{2}\u001C{3}", line1, line2, line3, line4);

            // Each entry pairs a time value with a command; the 5B commands repeat with values
            // 3000, 1000 and 500 before a final GOTO.-1 entry with 0.
            CpxScriptCommand[] res = new CpxScriptCommand[] {
                new CpxScriptCommand(10, "SC.0C"), // 10ms delay for reasons
                new CpxScriptCommand(3000, disp_cmd),
                new CpxScriptCommand(3000, "5B.00"),
                new CpxScriptCommand(3000, "5B.00"),
                new CpxScriptCommand(3000, "5B.00"),
                new CpxScriptCommand(1000, "5B.01"),
                new CpxScriptCommand(1000, "5B.01"),
                new CpxScriptCommand(1000, "5B.01"),
                new CpxScriptCommand(500, "5B.02"),
                new CpxScriptCommand(0, "GOTO.-1")
            };
            return res;
        }

        private void PromptForCardRemoval(RemoveCardReason reason, string line1, string line2, string line3, string line4)
        {
            // The reason must be stored before the script starts, because the F0 removal reply
            // reads _removeCardReason to choose the next step.
            _removeCardReason = reason;
            CpxScriptCommand[] script = CreatePromptForCardRemovalScript(line1, line2, line3, line4);
            RunBackgroundScript("PromptForCardRemoval", script);
        }

        /// <summary>
        /// Signal to cancel the current transaction, reset to idle screen, and eject the card if one is inserted.
        /// </summary>
        private void CancelCurrentTransaction(MsrLib.PaymentCancelReason reason)
        {
            // Tests the cancel event without blocking, so it is only set the first time; later
            // calls return at once.
            if (_cancelPayment.WaitOne(0, false)) {
                return;
            }

            _cancelPayment.Set();
        }

        /// <summary>
        /// Reports whether the device still needs session keys, as stored in _keysNeeded.
        /// </summary>
        public override bool KeysNeeded {
            get {
                return _keysNeeded;
            }
        }

        /// <summary>
        /// Host-supplied keys pass true to LoadKeysInternal, while persisted keys pass false.
        /// </summary>
        public override bool LoadKeys(HostResponseData keyData)
        {
            return LoadKeysInternal(keyData, true);
        }

        /// <summary>
        /// Reads the comma-separated value stored by PersistSessionKeys; a missing setting or any
        /// part count other than 4 returns false. For example "a,b,c,d" loads Mac=a, MacKey=b,
        /// PinKey=c, FieldKey=d. Empty parts still count, and a comma inside a value changes the
        /// count and is rejected.
        /// </summary>
        private bool LoadPersistedSessionKeys()
        {
            // Check to see if we have previously received the data from the host.  If so, we can load it now.
            string sessionKeyString = lsh.GetLaneConfigSetting("sessionKeys");
            if (sessionKeyString == null) {
                log.LogMessage(MsrLogLevel.Information, "No persisted session keys");
                return false;
            }

            string[] keyParts = sessionKeyString.Split(new char[] { ',' });

            // We need a MAC, MAC key, pin key and field key.
            if (keyParts.Length != 4) {
                log.LogMessage(MsrLogLevel.Information, "Persisted session key data is invalid");
                return false;
            }

            KeyData data = new KeyData();
            data.Mac = keyParts[0];
            data.MacKey = keyParts[1];
            data.PinKey = keyParts[2];
            data.FieldKey = keyParts[3];

            // The result of LoadKeysInternal decides the outcome, and the log treats a false
            // result as a MAC check failure.
            if (LoadKeysInternal(data, false)) {
                log.LogMessage(MsrLogLevel.Information, "Persisted session keys loaded and verified.");
                return true;
            } else {
                log.LogMessage(MsrLogLevel.Information, "Persisted session keys have invalid MAC");
                return false;
            }
        }

        /// <summary>
        /// Writes Mac, MacKey, PinKey and FieldKey in the order LoadPersistedSessionKeys expects.
        /// </summary>
        private void PersistSessionKeys(HostResponseData keyData)
        {
            lsh.StoreLaneConfigSetting("sessionKeys", String.Format(
                "{0},{1},{2},{3}",
                keyData.Mac,
                keyData.MacKey,
                keyData.PinKey,
                keyData.FieldKey
            ));
        }

        /// <summary>
        /// Returns a string of 'F' characters the same length as the input, so "1234" becomes
        /// "FFFF"; a null input throws.
        /// </summary>
        private static string CorruptKey(string s)
        {
            return new String('F', s.Length);
        }
    }
}
