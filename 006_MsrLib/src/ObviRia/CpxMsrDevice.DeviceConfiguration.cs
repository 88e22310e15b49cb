/*
 * Defines the configuration objects that the CPX driver reads from its records: metadata, init,
 * idle, read and completion scripts, a BIN map, a string table and EMV application data. It also
 * turns the device's EMV requests into engine scripts. For EMV_CONFIRM and EMV_CALL_BACK the
 * handlers set the message result to a subroutine or tail call that answers the device. For
 * EMV_GOONLINE, HandleEmvGoOnline stores the message in goOnlineMessage, and DoEmvGoOnline later
 * reads it, builds the input event and calls RequestAuthorization. When the host responds,
 * BuildEmvGoOnlineResponse encodes selected host tags and SendEmvGoOnlineResponse sends them back.
 * Nested helpers cover keypress input operations, guarded callback execution, and synchronous
 * send-and-wait messaging through the owner's single message filter slot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using ChipTags = MsrLib.ChipTags;
using System.Threading;
using System.IO;
using MsrLib.Logging;
using static ZalroNo.Message;

namespace ObviRia
{
    // CPX device driver implementation
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IDisposable, IArgvBuilderVariableProvider
    {
        // Threading: no lock needed; for EMV operations which call external code, use caution to avoid deadlocks!

        #region Configuration entry points

        #region Configuration Objects

        // This configuration object is obtained from the standard XXX_METADATA record.
        public sealed class MetadataConfiguration
        {
            // MUST be the first tag.
            public int RecordFormat;

            public int ConfigVersion;

            public string Description;

            public string ScriptVersion;
        }

        // This configuration object is obtained from the standard XXX_INIT record.
        public sealed class InitConfiguration
        {
            // MUST be the first tag.
            public int RecordFormat;

            /// <summary>
            /// Commands of the init record, kept in configuration order.
            /// </summary>
            public CpxScriptCommand[] InitScript;
        }

        // This configuration object is obtained from the standard XXX_IDLE record.
        //
        // The idle script indicates what to do when the device
        // is idle (not performing any action such as magnetic stripe reading).
        public sealed class IdleConfiguration
        {
            // MUST be the first tag.
            public int RecordFormat;

            public CpxScriptCommand[] IdleScript;
        }

        /// <summary>
        /// Holds the read record: the operation mode, the retry limit and one command array per
        /// read outcome or stage, as named by each field.
        /// </summary>
        public sealed class ReadConfiguration
        {
            // Must be first, see IdleConfiguration.RecordFormat
            public int RecordFormat;

            public ReadOperationMode Mode;

            // Retry counter
            public int RetryLimit;

            public CpxScriptCommand[] TryScript;

            public CpxScriptCommand[] RetryScript;

            public CpxScriptCommand[] RequireInsertScript;

            public CpxScriptCommand[] FailScript;

            public CpxScriptCommand[] SuccessScript;

            public CpxScriptCommand[] ClessFallbackScript;

            public CpxScriptCommand[] FallbackScript;

            public CpxScriptCommand[] EmvStartScript;
        }

        /// <summary>
        /// Holds the completion record, with one command array for each authorization outcome:
        /// approval, partial approval and decline.
        /// </summary>
        public sealed class CompletionConfiguration
        {
            // Must be first, see IdleConfiguration.RecordFormat
            public int RecordFormat;

            public CpxScriptCommand[] ApprovalScript;

            public CpxScriptCommand[] PartialScript;

            public CpxScriptCommand[] DeclineScript;
        }

        /// <summary>
        /// Card type entries are stored in DeviceConfiguration.CardTypes and shared by reference
        /// with every BinMapEntry that names them.
        /// </summary>
        public sealed class CardTypeDefinition
        {
            // The name of the card type, the key in the configuration dictionary.
            public string TypeName;

            // Matches "Card Type Code" field when transmitting to the host
            public string CardTypeCode;

            // Card type flags.
            public CardTypeFlags Flags;

            /// <summary>
            /// True only when the Interac bit is set in Flags. Any other bits are ignored, so Flags
            /// = Interac combined with another flag still yields true.
            /// </summary>
            public bool InteracCard
            {
                get
                {
                    return (this.Flags & CardTypeFlags.Interac) == CardTypeFlags.Interac;
                }
            }
        }

        // Identifies a bin number in the card with certain card types and contact requirements.
        public sealed class BinMapEntry
        {
            // BIN range start number (inclusive).
            public string BinStart;

            // BIN range end number (inclusive).
            public string BinEnd;

            // Service code restriction, may be blank
            public string ServiceCode;

            // Card type description.
            public CardTypeDefinition CardType;

            // How the card should be handled with respect to chip vs mag stripe.
            public ChipMode ChipMode;

            // Needed by the deserializer.  Do not use - use new BinMapEntry(...) to create an
            // instance in code.
            public BinMapEntry()
            {
            }

            /// <summary>
            /// Only cardType is validated, because InteracCard reads through it. The BIN bounds and
            /// service code are stored as given, and null is allowed.
            /// </summary>
            public BinMapEntry(string binStart, string binEnd, string serviceCode,
                CardTypeDefinition cardType, ChipMode chipMode)
            {
                if (cardType == null)
                    throw new ArgumentNullException("cardType");
                BinStart = binStart;
                BinEnd = binEnd;
                ServiceCode = serviceCode;
                CardType = cardType;
                ChipMode = chipMode;
            }

            /// <summary>
            /// True only for ChipMode.ChipCard. Every other chip mode reports false.
            /// </summary>
            public bool RequireChip
            {
                get { return this.ChipMode == ChipMode.ChipCard; }
            }

            public bool InteracCard
            {
                get { return this.CardType.InteracCard; }
            }
        }

        // Holds the bin map information.
        public sealed class BinMapTable
        {
            // Must be first, see IdleConfiguration.RecordFormat
            public int RecordFormat;

            /// <summary>
            /// Order matters: LookupBin returns the first entry that matches, so a narrower range
            /// must come before any overlapping wider one.
            /// </summary>
            public BinMapEntry[] Entries;
        }

        /// <summary>
        /// Aggregates every parsed record for one device. Record objects may be null if not loaded.
        /// LookupBin and ResolveString tolerate a missing BinMap or StringTable, but GetAidInfo
        /// needs B2ConfigObject to be set.
        /// </summary>
        public sealed class DeviceConfiguration
        {
            public MetadataConfiguration Meta;

            public InitConfiguration Init;

            public IdleConfiguration Idle;

            public ReadConfiguration Read;

            public CompletionConfiguration Completion;

            // Bin Card Type Map
            public BinMapTable BinMap;

            // The string table.  First index is language ID, second index is the
            // string key.
            public Dictionary<int, Dictionary<string, string>> StringTable;

            /// <summary>
            /// Source of the RID and AID lists searched by GetAidInfo. It must be non-null before
            /// that method is called.
            /// </summary>
            public ZalroNo.ConfigObject B2ConfigObject;

            // Stores card type definitions.  The keys are the "TypeName" field.
            internal Dictionary<string, CardTypeDefinition> CardTypes =
                new Dictionary<string, CardTypeDefinition>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Scripts are looked up by name ignoring case, so names differing only in case refer
            /// to the same entry and a later add replaces the earlier one.
            /// </summary>
            internal Dictionary<string, CpxEngineScript> Scripts =
                    new Dictionary<string, CpxEngineScript>(StringComparer.OrdinalIgnoreCase);

            #region Functions for config plug-ins

            /// <summary>
            /// Defaults to true when a configuration does not set it.
            /// </summary>
            public bool PesterForCardRemoval = true;

            public CpxRegisteredPrompt[] SecurePrompts;

            #endregion

            #region Fields populated from DEV file (not from DAT/MET)

            public MacCalculatorType MacCalculatorType;

            public HostSupporType HostSupportType;

            #endregion

            /// <summary>
            /// Returns the AID entry matching the given AID, or null. The RID is taken as the first
            /// 10 characters, so aid must be at least that long or Substring throws.
            /// </summary>
            internal AIDPropertiesEx GetAidInfo(string aid)
            {
                // Only the first RID entry with this exact RID is searched; see the break below.
                string targetRid = aid.Substring(0, 10);

                foreach (ZalroNo.ConfigObject.RIDProperties roSupProp in B2ConfigObject.RIDList)
                {
                    if (roSupProp.RID == targetRid)
                    {
                        foreach (AIDPropertiesEx aidProp in roSupProp.AIDList)
                        {
                            // The configured AID must be a prefix of the card's AID. An
                            // exact-length match always qualifies, while a longer card AID
                            // qualifies only with partial selection enabled. Example: configured
                            // "1234567890AB", card AID "1234567890AB01" matches only if
                            // EnablePartialSelection is true.
                            if (aid.StartsWith(aidProp.AID) &&
                                (aidProp.EnablePartialSelection || (aid.Length == aidProp.AID.Length)))
                            {
                                return aidProp;
                            }
                        }
                        // Stops after the first matching RID even when none of its AIDs matched,
                        // so a duplicate RID entry later in the list is never consulted.
                        break;
                    }
                }
                return null;
            }

            // Test if a bin falls in the range of any binmap and return that bin map entry.
            public BinMapEntry LookupBin(string bin, string src)
            {
                // With no BIN map loaded, every lookup misses.
                if ((this.BinMap == null) || (this.BinMap.Entries == null))
                {
                    return null;
                }
                if (src == null)
                {
                    // A missing service code is replaced by a fixed default before matching, so
                    // entries with a service code restriction are still tested against a definite
                    // value.
                    src = "000";
                }

                // Ordinal string comparison is character by character, not numeric. With the range
                // "400000"–"499999", bin "451234" matches, and so does the shorter "45", since '0'
                // < '5' and '5' < '9' at the second character.
                StringComparer c = StringComparer.Ordinal;
                foreach (BinMapEntry e in this.BinMap.Entries)
                {
                    // Both bounds are inclusive, and the service code filter must also pass.
                    // Entries are tested in array order.
                    if (c.Compare(e.BinStart, bin) <= 0 && c.Compare(bin, e.BinEnd) <= 0 &&
                        CpxMsrDevice.SrcMatches(e.ServiceCode, src))
                    {
                        return e;
                    }
                }
                return null;
            }

            /// <summary>
            /// Looks up the key for the requested language, then for language 0, then returns
            /// defaultValue. Example: if language 2 has a table without "X" but language 0 has "X",
            /// the language 0 value is returned. A null StringTable always yields defaultValue.
            /// </summary>
            public string ResolveString(int languageId, string key, string defaultValue)
            {
                string val;
                if (this.StringTable != null)
                {
                    Dictionary<string, string> dct;
                    if (this.StringTable.TryGetValue(languageId, out dct) &&
                            dct.TryGetValue(key, out val))
                    {
                        return val;
                    }
                    else if (this.StringTable.TryGetValue(0, out dct) &&
                            dct.TryGetValue(key, out val))
                    {
                        return val;
                    }
                }
                return defaultValue;
            }

            /// <summary>
            /// Creates the outer table and the per-language table lazily. Adding an existing key
            /// for the same language overwrites its value.
            /// </summary>
            public void AddString(int languageId, string key, string value)
            {
                if (this.StringTable == null)
                {
                    this.StringTable = new Dictionary<int, Dictionary<string, string>>();
                }
                Dictionary<string, string> dct;
                if (!this.StringTable.TryGetValue(languageId, out dct))
                {
                    this.StringTable[languageId] = dct = new Dictionary<string, string>();
                }
                dct[key] = value;
            }
        }

        #endregion

        #endregion

        #region Message handlers

        // Handle EMV_CONFIRM event by checking for timeouts and replying to the device when appropriate.
        private void EmvConfirmMessageHandler(IMessageHandlerApi engine, CpxMessage message,
                ref CpxMessageResult result)
        {
            // On timeout, the pending device command is cancelled before the payment is terminated
            // with a Timeout cancel result.
            if (message.MessageType == CpxMessageType.TimerExpired)
            {
                this.CancelCurrentCommand();
                this.TerminatePayment(CreateCancelResult(
                    PaymentCancelReason.Timeout, "Timeout during confirmation"));
                return;
            }
            // Only standard messages that are 58 responses are acted on. Any other message leaves
            // result unchanged.
            if (message.MessageType == CpxMessageType.StandardMessage &&
                    Is58Response(message.Data))
            {
                CpxInputType input = ParseCpx58Mode1Response(message.Data);
                // Enter, the empty-correction input and F1 all count as confirmation and answer
                // EMV_CONFIRM with EMV_OK.
                if (input == CpxInputType.EnterKey || input == CpxInputType.CorrEmpty ||
                        input == CpxInputType.F1Key)
                {
                    CpxEngineScript newscript = new CpxEngineScript(
                        "EmvConfirmMessageHandler_Reply",
                        null,
                        new CpxScriptCommand[]
                        {
                            new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CONFIRM,
                                VegaEmvReason.EMV_OK, null, true, 0),
                        });
                    // The confirmation reply replaces the running script as a tail call.
                    result = CpxMessageResult.TailCall(newscript);
                    return;
                }
                else if (input == CpxInputType.F4Key || input == CpxInputType.CancelKey ||
                        input == CpxInputType.CorrectKey)
                {
                    this.TerminatePayment(CreateCancelResult(
                        PaymentCancelReason.UserCancel, "EMV_CONFIRM result " + input.ToString()));
                    return;
                }
                else
                {
                    this.TerminatePayment(CreateFailureResult(
                        OldMsrEventType.InternalError, "EMV_CONFIRM result " + input.ToString()));
                    return;
                }
            }
        }

        /// <summary>
        /// Picks a reply script by the EMV_CONFIRM reason code and always returns it as a
        /// subroutine call. Unknown reasons other than EMV_UNDEF are logged and answered with
        /// EMV_OK, so the device is never left without a reply.
        /// </summary>
        private void HandleEmvConfirm(IMessageHandlerApi engine,
                CpxEmvAsyncMessage msg, ref CpxMessageResult result)
        {
            CpxEngineScript script = null;

            switch (msg.Reason)
            {
                case VegaEmvReason.EMV_LAST_PIN_TRY: // last pin try
                    script = this.GetEmvConfirmYesNoScript("11",
                        PINPadMessageID.LAST_PIN_TRY, null);
                    break;

                case VegaEmvReason.EMV_INVALID_PIN: // invalid pin
                    // Sends the "5B.00" device command first, then acknowledges EMV_CONFIRM with
                    // EMV_OK, both in one script.
                    script = new CpxEngineScript("EmvInvalidPin", null,
                            new CpxScriptCommand[]
                            {
                                new CpxScriptCommand("5B.00"),
                                new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CONFIRM,
                                    VegaEmvReason.EMV_OK, null, true, 0),
                            });
                    break;

                default:
                    // EMV_UNDEF carries text to show. Only the window of msg.Data given by
                    // DataOffset and DataCount is decoded as ASCII for the application
                    // confirmation prompt.
                    if (msg.Reason == VegaEmvReason.EMV_UNDEF)
                    {
                        script = GetEmvConfirmYesNoScript(null, PINPadMessageID.CONFIRM_APP,
                                Encoding.ASCII.GetString(msg.Data, msg.DataOffset, msg.DataCount));
                        break;
                    }
                    this.log.LogMessage(MsrLogLevel.Information, "Returning EMV_OK for " +
                        "unanticipated reason code " + msg.Reason.ToString());
                    script = new CpxEngineScript("EmvConfirmUnknownType", null,
                            new CpxScriptCommand[]
                            {
                                new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CONFIRM,
                                    VegaEmvReason.EMV_OK, null, true, 0),
                            });
                    break;
            }

            result = CpxMessageResult.CallSubroutine(script);
        }

        /// <summary>
        /// The message is kept in goOnlineMessage because the delegate command runs later and only
        /// receives an IScriptCommandApi. DoEmvGoOnline reads whatever message was stored last.
        /// </summary>
        private void HandleEmvGoOnline(IMessageHandlerApi engine,
                CpxEmvAsyncMessage msg, ref CpxMessageResult event_result)
        {
            goOnlineMessage = msg;

            CpxDelegateScriptCommand cmd1 = new CpxDelegateScriptCommand(
                "HandleEmvGoOnline()", this.DoEmvGoOnline);
            CpxEngineScript newscript = new CpxEngineScript(
                "HandleEvmGoOnline", null, new CpxScriptCommand[]
                    {
                        cmd1,
                    });
            event_result = CpxMessageResult.CallSubroutine(newscript);
        }

        /// <summary>
        /// Builds the authorization input from the go-online TLV data. Every path returns true;
        /// failures are reported through DoMsrFallback or TerminatePayment, not through the return
        /// value.
        /// </summary>
        bool DoEmvGoOnline(IScriptCommandApi api)
        {
            CpxEmvAsyncMessage msg = goOnlineMessage;

            // Set before parsing, so chip mode stays on even when a later step fails.
            _chipMode = true;
            ChipData chipData = new ChipData(
                CpxTlvParser.ParseTlvData(msg.Data, msg.DataOffset, msg.DataCount));

            MsrInputEventFields inputEvt;
            // If the E2EE tag is present, card data comes from it; otherwise the plain element 87
            // is decoded as the track 2 value.
            ChipDataElement tag_6i = chipData[CpxTlvParser.ChipTag_VegaE2EEData];
            if (tag_6i != null)
            {
                Parse6IResult tag_6i_result = Parse_ChipTag_VegaE2EEData(tag_6i.Value);
                // A null evtFields is how Parse6IResult signals a parse failure, and that failure
                // leads to a technical fallback rather than termination.
                if (tag_6i_result.evtFields == null)
                {
                    this.DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical,
                        "Unable to parse E2EE tag data");
                    return true;
                }
                inputEvt = tag_6i_result.evtFields;
                // The masked PAN and the SRED MAC are taken from sredData, which is populated
                // whether or not parsing succeeded.
                this._paymentState.PANMasked = tag_6i_result.sredData.maskedpan;
                this.SetTrack2SredMac(tag_6i_result.sredData);
            }
            else
            {
                inputEvt = new MsrInputEventFields();
                ChipDataElement cn = chipData[87];
                if (cn != null)
                {
                    inputEvt.Track2 = (SecretString)ChipTags.Formats.Decode_cn(cn);
                }
                else
                {
                    // Without either the E2EE tag or element 87 there is no track data, so the
                    // payment ends with the "Missing tag 57" failure.
                    this.TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "Missing tag 57"));
                    return true;
                }
            }

            inputEvt.ChipMode = true;

            // _didEmvStart distinguishes a contact chip transaction (ICC entry) from a contactless
            // one (RfidICC entry). Both the event and the payment state are updated to match.
            if (_didEmvStart)
            {
                inputEvt.EntryMode = EntryMode.ICC;
                this._paymentState.CardEntryMode = CardEntryMode.icc;
            }
            else
            {
                inputEvt.EntryMode = EntryMode.RfidICC;
                this._paymentState.CardEntryMode = CardEntryMode.ricc;
            }

            // Some code depends on ChipData (e.g. to figure out what AID was used).
            inputEvt.ChipData = chipData;

            // Interac transactions are forced to card type "debit". The MAC is calculated from
            // payment state, so Track2 is copied there first, and only when it is present.
            if (this._paymentState.InteracMode)
            {
                inputEvt.CardType = "debit";
                if (inputEvt.Track2 != null)
                {
                    this._paymentState.Track2 = inputEvt.Track2;
                }
                if (!this.CalculateInteracMac())
                {
                    this.TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError,
                        "CalculateInteracMac() failed!"));
                    return true;
                }
                inputEvt.Mac = this._paymentState.MacValue;
                inputEvt.PosSeqNum = this._paymentState.InteracSequenceNumber;
            }

            // The event is kept in _emvGoOnlineData before authorization is requested, so it is
            // available when the host response is processed.
            _emvGoOnlineData = inputEvt;
            RequestAuthorization(inputEvt);

            return true;
        }

        /// <summary>
        /// Encodes only selected host tags, in a fixed order: response code, the optional DF19
        /// text, authorization code, issuer authentication data, then issuer script templates 1 and
        /// 2. Returns an empty array when the host sent no chip tags, so ApprovalCode alone
        /// produces nothing.
        /// </summary>
        private byte[] BuildEmvGoOnlineResponse(HostResponseData result)
        {
            ChipData tags = result.ChipData;
            if ((tags == null) || (tags.Count == 0))
            {
                return new byte[] { };
            }

            List<ChipDataElement> outputTags = new List<ChipDataElement>();

            ChipDataElement tg;
            if ((tg = tags[ChipTags.AuthorisationResponseCode]) != null)
            {
                outputTags.Add(tg);     // Authorization Response Code
                string str = tg.StringValue;
                // Only response codes "08" and "10" add the extra DF19 text, which splices the
                // code between fixed strings.
                if (str == "08" || str == "10")
                {
                    string templ71 = "Y1Z1Y2Z2Y3Z3" + str + "050104";
                    outputTags.Add(ChipDataElement.CreateText(0xdf19, templ71));
                }
            }

            // The authorization code tag is synthesized from ApprovalCode only when the host did
            // not supply it. Example: no tag and ApprovalCode "123" gives a tag built from
            // PadTo("123", 6, 'L').
            if ((tg = tags[ChipTags.AuthorisationCode]) == null)
            {
                if ((result.ApprovalCode != null) && (result.ApprovalCode.Length > 0))
                {
                    tg = ChipDataElement.CreateText(ChipTags.AuthorisationCode, PadTo(result.ApprovalCode, 6, 'L'));
                }
            }
            if (tg != null)
            {
                outputTags.Add(tg);     // Authorization Code
            }

            if ((tg = tags[ChipTags.IssuerAuthenticationData]) != null)
            {
                outputTags.Add(tg);     // Issuer Authentication Data
            }

            if ((tg = tags[ChipTags.IssuerScriptTemplate1]) != null)
            {
                outputTags.Add(tg);     // Issuer Script Template 1
            }

            if ((tg = tags[ChipTags.IssuerScriptTemplate2]) != null)
            {
                outputTags.Add(tg);     // Issuer Script Template 2
            }

            return CpxTlvParser.EncodeTlvData(outputTags);
        }

        // Build and send the EMV_GOONLINE reply.
        private bool SendEmvGoOnlineResponse(VegaEmvService service, VegaEmvReason reason,
                HostResponseData paymentResult)
        {
            byte[] data = this.BuildEmvGoOnlineResponse(paymentResult);
            CpxEngineScript script = new CpxEngineScript("EmvGoOnline_Reply",
                this.EmvStateMessageHandler,
                new CpxScriptCommand[]
                {
                    new GenericEmvReplyScriptCommand(service, reason, data, false, -1),
                });
            this.RunEngineScript(script);
            return true;
        }

        // Handle an EMV callback request by replying EMV_OK.
        private void HandleEmvCallback(IMessageHandlerApi engine,
                CpxEmvAsyncMessage msg, ref CpxMessageResult result)
        {
            CpxEngineScript emvCallBackReplyScript = new CpxEngineScript("EmvCallBack_Reply",
                null, new CpxScriptCommand[]
                {
                    new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CALL_BACK,
                        VegaEmvReason.EMV_OK, null, true, 0),
                });

            result = CpxMessageResult.CallSubroutine(emvCallBackReplyScript);
        }

        #endregion

        /// <summary>
        /// Gives nested script helpers access to the owner's text, result builders and payment
        /// amounts. The amount properties read and write the owner's fields directly, so changes
        /// made through a helper are visible to the owner.
        /// </summary>
        private abstract class ScriptEngineHelperBase
        {
            protected readonly CpxMsrDevice _owner;

            public ScriptEngineHelperBase(CpxMsrDevice owner)
            {
                this._owner = owner;
            }

            protected string GetCpxText(PINPadMessageID message)
            {
                return _owner.GetCpxText(message);
            }

            /// <summary>
            /// Read on each access, so a replaced owner configuration is seen immediately.
            /// </summary>
            protected DeviceConfiguration _configuration { get { return _owner._configuration; } }

            protected MsrInputEventFields CreateCancelResult(PaymentCancelReason reason, string message)
            {
                return _owner.CreateCancelResult(reason, message);
            }

            protected MsrInputEventFields CreateFailureResult(OldMsrEventType eventType, string message)
            {
                return _owner.CreateFailureResult(eventType, message);
            }

            protected void TerminatePayment(MsrInputEventFields f)
            {
                _owner.TerminatePayment(f);
            }

            protected decimal _origPaymentAmount
            {
                get { return _owner._origPaymentAmount; }
                set { _owner._origPaymentAmount = value; }
            }
            protected decimal? _cashbackAmount
            {
                get { return _owner._cashbackAmount; }
                set { _owner._cashbackAmount = value; }
            }
            protected decimal? _tipAmount
            {
                get { return _owner._tipAmount; }
                set { _owner._tipAmount = value; }
            }
            protected decimal _finalPaymentAmount
            {
                get { return _owner._finalPaymentAmount; }
                set { _owner._finalPaymentAmount = value; }
            }

            protected string GetCpxTransactionDesc()
            {
                return _owner.GetCpxTransactionDesc();
            }

            protected string GetYesNoLine(bool enable_correct)
            {
                return _owner.GetYesNoLine(enable_correct);
            }
        }

        public partial class V2ConfigFormatter
        {
            private readonly TextWriter tw;
            public V2ConfigFormatter(TextWriter tw)
            {
                this.tw = tw;
            }
            /// <summary>
            /// Delegates to the two-argument overload with true as the second argument.
            /// </summary>
            public static string QuoteString(string s)
            {
                return QuoteString(s, true);
            }
        }

        public class TerminalStateData
        {
            public int EmvSequenceCounter;
        }

        /// <summary>
        /// A single-key prompt operation. Initialize must run before DoBegin, since TryBegin passes
        /// the _request built there to RunEngineScript.
        /// </summary>
        private class CpxUserInputOperation : MsrDeviceOperationBase, IMsrUserInputOperation
        {
            private readonly CpxMsrDevice _owner;
            private readonly UserInputOptions _options;
            private bool _isRunning;
            private CpxMsrDevice.CpxEngineScript _request;


            public CpxUserInputOperation(CpxMsrDevice owner, UserInputOptions options) : base(owner)
            {
                this._owner = owner;
                this._options = options;
            }

            /// <summary>
            /// If the device goes idle, the operation aborts; RequestAbortImpl ignores this unless
            /// the operation is still running.
            /// </summary>
            public override void PostDeviceIdle()
            {
                this.RequestAbortImpl("Device went idle");
            }

            public override void PostInputEvent(MsrInputEventArgs e)
            {
                // The user input operation does not get started through
                // PostInputEvent().
                throw new Exception("The method or operation is not implemented.");
            }

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.UserInput; }
            }

            protected override void DoBegin()
            {
                if (this.TryBegin())
                {
                    string[] lines = this._options.DisplayLines;
                }
            }

            private bool TryBegin()
            {
                // Setting _isRunning first allows RequestAbortImpl to act once the script has been
                // started.
                this._isRunning = true;
                this._owner.RunEngineScript(this._request);
                return false;
            }

            public void Initialize()
            {
                this._request = this.BuildRequest(this._options);
            }

            /// <summary>
            /// Undefined mode is rejected with ArgumentException. Of the other modes, only
            /// SingleKey is built; all others throw NotSupportedException.
            /// </summary>
            private CpxEngineScript BuildRequest(UserInputOptions options)
            {
                if (options.Mode == UserInputMode.Undefined)
                {
                    throw new ArgumentException("Mode is not set", "UserInputOptions.Mode");
                }

                switch (options.Mode)
                {
                    case UserInputMode.SingleKey:
                        return this.BuildSingleKeyRequest(options);

                    default:
                        throw new NotSupportedException("Unsupported mode: " +
                            options.Mode);
                }
            }

            /// <summary>
            /// Every outcome is posted as a one-way event that completes the operation: either a
            /// KeyPressed with the mapped key or an OperationFailed result.
            /// </summary>
            private void OnInputReceived(CpxInputType type)
            {
                MsrOperationEventFields f = new MsrOperationEventFields();
                f.OperationType = this.OperationType;
                f.NotificationType = MsrEventNotificationType.OneWay;
                f.OperationComplete = true;
                f.EventType = MsrEventType.KeyPressed;

                switch (type)
                {
                    case CpxInputType.CancelKey:
                        f.Key = MsrDeviceKeys.Cancel;
                        break;

                    // Correct and the empty-correction input both map to Clear.
                    case CpxInputType.CorrectKey:
                        f.Key = MsrDeviceKeys.Clear;
                        break;

                    case CpxInputType.CorrEmpty:
                        f.Key = MsrDeviceKeys.Clear;
                        break;

                    case CpxInputType.EnterKey:
                        f.Key = MsrDeviceKeys.Enter;
                        break;

                    case CpxInputType.F1Key:
                        f.Key = MsrDeviceKeys.F1;
                        break;

                    case CpxInputType.F2F3Key:
                        f.Key = MsrDeviceKeys.F2;
                        break;

                    case CpxInputType.F4Key:
                        f.Key = MsrDeviceKeys.F3;
                        break;

                    // A timeout becomes UserTimeout. Any unmapped input becomes UnknownError, with
                    // the input's name as the error message.
                    case CpxInputType.Timeout:
                        f.EventType = MsrEventType.OperationFailed;
                        f.Result = MsrOperationResult.UserTimeout;
                        break;

                    default:
                        f.EventType = MsrEventType.OperationFailed;
                        f.Result = MsrOperationResult.UnknownError;
                        f.ErrorMessage = type.ToString();
                        break;
                }

                this.PostAsyncEvent(f);
            }

            private void UserInputMessageHandler(IMessageHandlerApi engine,
                    CpxMessage message, ref CpxMessageResult result)
            {
                // Timer expiry cancels the device command, reports a timeout, then tail-calls the
                // idle script so the device returns to idle.
                if (message.MessageType == CpxMessageType.TimerExpired)
                {
                    this._owner.CancelCurrentCommand();
                    this.OnInputReceived(CpxInputType.Timeout);
                    result = new CpxMessageResult(CpxMessageResultAction.TailCall, CpxMsrDevice._gotoIdleScript);
                    return;
                }
                // Any 58 response ends the prompt: the key is reported and the idle script
                // follows. Other messages are ignored and the prompt keeps waiting.
                if (message.MessageType == CpxMessageType.StandardMessage &&
                        Is58Response(message.Data))
                {
                    CpxInputType input = ParseCpx58Mode1Response(message.Data);
                    this.OnInputReceived(input);
                    result = new CpxMessageResult(CpxMessageResultAction.TailCall, CpxMsrDevice._gotoIdleScript);
                    return;
                }
            }

            /// <summary>
            /// Returns default(T) past the end of the array. Example: two display lines give null
            /// for indexes 2 and 3. A negative index still throws.
            /// </summary>
            private static T GetItemOrNull<T>(T[] array, int index)
            {
                if (index < array.Length)
                {
                    return array[index];
                }
                else
                {
                    return default(T);
                }
            }


            private CpxEngineScript BuildSingleKeyRequest(UserInputOptions options)
            {
                string[] lines = options.DisplayLines;
                // Null display lines become an empty array, so all four lines are null rather than
                // the lookup failing.
                if (lines == null)
                {
                    lines = new string[] { };
                }

                string rgLine1, rgLine2, rgLine3, rgLine4;
                rgLine1 = GetItemOrNull(lines, 0);
                rgLine2 = GetItemOrNull(lines, 1);
                rgLine3 = GetItemOrNull(lines, 2);
                rgLine4 = GetItemOrNull(lines, 3);

                // All four lines are placed into one 58 mode 01 command, and its replies go to
                // UserInputMessageHandler.
                string str = CpxMsrDevice.BuildCpx58Mode01(rgLine1, rgLine2, rgLine3, rgLine4, true);
                CpxEngineScript s = new CpxEngineScript("UserInput",
                    this.UserInputMessageHandler,
                    new CpxScriptCommand[]
                    {
                        new CpxScriptCommand(str, -1)
                    });

                return s;
            }

            /// <summary>
            /// Acts only while running and only if this is the owner's current operation, so a late
            /// abort cannot disturb another operation. The idle script runs before the Aborted
            /// event is posted.
            /// </summary>
            protected override void RequestAbortImpl(string message)
            {
                if (!this._isRunning)
                {
                    return;
                }

                if (this._owner.CurrentOperation != this)
                {
                    return;
                }

                this._isRunning = false;
                this._owner.RunIdleScript();

                MsrOperationEventFields operationFailedEvent = new MsrOperationEventFields();
                operationFailedEvent.EventType = MsrEventType.OperationFailed;
                operationFailedEvent.Result = MsrOperationResult.Aborted;
                operationFailedEvent.ErrorMessage = message;
                operationFailedEvent.OperationComplete = true;
                operationFailedEvent.NotificationType = MsrEventNotificationType.OneWay;
                this.PostAsyncEvent(operationFailedEvent);
            }
        }

        /// <summary>
        /// Wraps a received message so a filter can mark it Handled once consumed.
        /// </summary>
        private class MessageInfo
        {
            public readonly byte[] Message;

            public bool Handled;

            public MessageInfo(byte[] msg)
            {
                Message = msg;
            }
        }

        private class MessageHandlerExecutor
        {
            private readonly CpxMsrDevice owner;
            private readonly WaitCallback realCallback;
            private readonly object realCallbackState;

            public MessageHandlerExecutor(CpxMsrDevice owner, WaitCallback callback,
                    object state)
            {
                this.owner = owner;
                this.realCallback = callback;
                this.realCallbackState = state;
            }

            /// <summary>
            /// Matches the WaitCallback signature but ignores its argument, passing the stored
            /// state instead. Exceptions are logged as Critical and swallowed so they do not
            /// propagate out of the callback.
            /// </summary>
            public void ExecuteCallback(object dummy)
            {
                try
                {
                    this.realCallback(this.realCallbackState);
                }
                catch (System.Exception ex)
                {
                    this.owner.log.LogMessage(MsrLogLevel.Critical, "Unhandled exception in " +
                        "device message handler: {0}", ex);
                }
            }
        }

        // Helper class for synchronous request/reply messaging.  Installs
        // a message filter, sends the message and waits until a reply
        // accepted by the handler arrives, a timeout occurs or the wait is canceled.
        private class SendMessageWaitReplyHandler
        {
            /// <summary>
            /// Remains at its default until SendAndWait assigns an outcome.
            /// </summary>
            private SendMessageWaitReplyStatus status;
            private byte[] response;

            private readonly CpxMsrDevice owner;
            private readonly Predicate<byte[]> msghandler;
            private readonly byte[] message;
            private readonly int timeoutMs;

            public byte[] Response { get { return response; } }
            public SendMessageWaitReplyStatus Status { get { return status; } }

            public SendMessageWaitReplyHandler(CpxMsrDevice owner, string message,
                    int timeoutMs, Predicate<byte[]> msghandler)
                : this(owner, Encoding.ASCII.GetBytes(message), timeoutMs, msghandler)
            {
            }

            /// <summary>
            /// Shared between the receiving path and the waiting thread. alive is 1 until one side
            /// exchanges it to 0, and whichever side swaps it first decides whether the event gets
            /// signalled.
            /// </summary>
            private ManualResetEvent evt = new ManualResetEvent(false);
            private int alive = 1;

            public SendMessageWaitReplyHandler(CpxMsrDevice owner, byte[] message,
                    int timeoutMs, Predicate<byte[]> msghandler)
            {
                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }
                if (message == null)
                {
                    throw new ArgumentNullException("message");
                }
                if (msghandler == null)
                {
                    throw new ArgumentNullException("msghandler");
                }

                this.owner = owner;
                this.message = message;
                this.timeoutMs = timeoutMs;
                this.msghandler = msghandler;
            }

            // Returns true if waiting should end (i.e. a reply was received
            // that matched the filter)
            private bool MessageFilterProc(MessageInfo mi)
            {
                if (!msghandler(mi.Message))
                {
                    return false;
                }
                // Processed
                response = mi.Message;
                ManualResetEvent e = this.evt;
                int prev_alive = System.Threading.Interlocked.Exchange(ref this.alive, 0);
                if (prev_alive != 0)
                {
                    e.Set();
                }
                mi.Handled = true;
                return true;
            }

            public bool SendAndWait()
            {
                return SendAndWait(null);
            }

            /// <summary>
            /// The lock lets only one request install the owner's single filter at a time. The
            /// filter is installed before sending so an immediate reply is not missed, and it is
            /// removed in finally on every path.
            /// </summary>
            public bool SendAndWait(WaitHandle cancel_evt)
            {
                lock (owner._msgfilterSyncRoot)
                {
                    try
                    {
                        owner._msgfilter = this.MessageFilterProc;

                        if (!owner.SendMessage(message))
                        {
                            status = SendMessageWaitReplyStatus.SendFailed;
                            return false;
                        }

                        bool event_ready = false;
                        if (cancel_evt != null)
                        {
                            // Index 0 is the reply event and index 1 is the cancel handle. If both
                            // are signalled, WaitAny reports the lower index, so a reply wins over
                            // a cancel.
                            int waitret = WaitHandle.WaitAny(new WaitHandle[] { this.evt, cancel_evt }, this.timeoutMs, false);
                            switch (waitret)
                            {
                                case 0: // ok
                                    event_ready = true;
                                    break;

                                case 1: // canceled
                                    status = SendMessageWaitReplyStatus.Canceled;
                                    break;

                                case System.Threading.WaitHandle.WaitTimeout:
                                    status = SendMessageWaitReplyStatus.TimedOut;
                                    break;

                                default: // unexpected
                                    owner.log.LogMessage(MsrLogLevel.Warning,
                                        "SendMessageWaitReplyHelper: Unexpected " +
                                        "response from WaitHandle.WaitAny: {0}", waitret);
                                    status = SendMessageWaitReplyStatus.UnknownError;
                                    break;
                            }
                        }
                        else
                        {
                            event_ready = this.evt.WaitOne(this.timeoutMs, false);
                            if (!event_ready)
                            {
                                status = SendMessageWaitReplyStatus.TimedOut;
                            }
                        }
                        // After a timeout or cancel, DestroyEvent still reports success if the
                        // filter had already claimed a reply. That late reply overrides the
                        // TimedOut or Canceled status.
                        if (event_ready || DestroyEvent())
                        {
                            status = SendMessageWaitReplyStatus.Success;
                            return true;
                        }
                        else
                        {
                            // Ensures a failed call never reports the initial Unknown status.
                            if (status == SendMessageWaitReplyStatus.Unknown)
                            {
                                status = SendMessageWaitReplyStatus.UnknownError;
                            }
                            return false;
                        }
                    }
                    finally
                    {
                        owner._msgfilter = null;
                        // Usually a no-op, since the earlier DestroyEvent call already nulled evt.
                        // It releases the event when the send failed or the wait succeeded.
                        this.DestroyEvent();
                    }
                }
            }

            // Destroy the event to free resources, checking for the possibility that
            // a packet had been received but the event had not yet been set.  Returns
            // true if and only if alive ended up as zero and the event had been closed.
            private bool DestroyEvent()
            {
                if (this.evt == null)
                {
                    return false;
                }
                bool alive_post = false;
                int prev_alive = System.Threading.Interlocked.Exchange(ref this.alive, 0);
                ManualResetEvent tmp = System.Threading.Interlocked.Exchange<ManualResetEvent>(ref this.evt, null);
                if (tmp != null)
                {
                    if (prev_alive == 0)
                    {
                        alive_post = tmp.WaitOne(); // no timeout
                    }
                    ((IDisposable)tmp).Dispose();
                }
                return alive_post;
            }
        }

        /// <summary>
        /// A script command that executes itself, passing the stored host response to the owner's
        /// DoProcessAuthResponse. Command is only a label.
        /// </summary>
        private class ProcessAuthResponseCommand : CpxScriptCommand
        {
            private readonly HostResponseData _hrd;

            public ProcessAuthResponseCommand(HostResponseData hrd)
            {
                this._hrd = hrd;
                this.Command = "ProcessAuthResponse()";
            }

            internal override bool CanSelfExecute { get { return true; } }
            internal override bool SelfExecute(IScriptCommandApi api)
            {
                return api.Owner.DoProcessAuthResponse(api, this._hrd);
            }
        }

        // Encapsulates result from Parse_ChipTag_VegaE2EEData()
        private class Parse6IResult
        {
            // Decoded data from the 6i tag regardless whether it's valid, or not
            public readonly TeliumSredData sredData;

            // Output parameters of Parse_ChipTag_VegaE2EEData().  This member will be
            // null if parsing the card data failed.
            public readonly MsrInputEventFields evtFields;

            /// <summary>
            /// Enforces two rules: sredData is never null, and a successful decode must provide
            /// evtFields. After a failed decode, evtFields may be null, which DoEmvGoOnline treats
            /// as failure.
            /// </summary>
            public Parse6IResult(TeliumSredData sredData, MsrInputEventFields evtFields)
            {
                if (sredData == null)
                {
                    throw new ArgumentNullException("sredData");
                }
                if (sredData.Success && (evtFields == null))
                {
                    throw new ArgumentNullException("evtFields");
                }
                this.sredData = sredData;
                this.evtFields = evtFields;
            }
        }
    }
}
