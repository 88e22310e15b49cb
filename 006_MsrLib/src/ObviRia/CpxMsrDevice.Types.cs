/*
 * Declares the nested enums, delegates, interfaces and small script helpers that the device class
 * uses to run scripted prompts and EMV replies on the PIN pad. Self-executing script commands call
 * back into the owning device through IScriptCommandApi.Owner. Input handlers receive each
 * CpxMessage with a ref CpxMessageResult and leave it unchanged, set StopScript, or set a TailCall
 * to a follow-on script. EmvAppSelectionManager turns an application list into a scroll-select
 * prompt whose answer tail-calls a reply script. CashbackTipConfirmAmountHelper chains the
 * cashback, tip, confirm-amount and account-type screens, then reports the outcome through
 * OperationComplete with InputType set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.CompilerServices;

using MsrLib;


namespace ObviRia
{
    partial class CpxMsrDevice : MsrDeviceDriverBase, IArgvBuilderVariableProvider
    {
        public enum ChipMode
        {
            NonChip = 0,
            ChipCard = 1,
            UnsupportedChipCard = 2
        }

        public enum HostSupporType
        {
            None = 0,
            GlobalEast = 1,
        }

        public enum MacCalculatorType
        {
            None,
            GlobalEastEmv,
        }

        public enum SessionKeyType
        {
            PinKey = 0,
            MacKey = 1,
            FieldKey = 2
        }

        public enum ReadOperationMode
        {
            TryRetryFail = 0,
        }

        /// <summary>
        /// Outcome codes for message handling: StopScript, AbortScript, TailCall and CallSubroutine
        /// are negative, while Unhandled is zero and the other actions are positive.
        /// </summary>
        internal enum CpxMessageResultAction
        {
            Unhandled = 0,

            MessageHandled = 1,

            StopScript = -1,
            AbortScript = -2,

            ResumeScript = 2,
            DeferProcessing = 3,

            TailCall = -3,
            CallSubroutine = -4,
        }

        /// <summary>
        /// Kinds of message delivered to script handlers. The handlers in this file act only on
        /// TimerExpired and StandardMessage and ignore the other kinds.
        /// </summary>
        internal enum CpxMessageType
        {
            SubroutineCancel = 0,
            TimerExpired = 1,
            ScriptError = 2,

            StandardMessage = 3,
            EmvSyncMessage = 4,
            EmvAsyncMessage = 5,
        }

        /// <summary>device input type</summary>
        private enum CpxInputType
        {
            /// <summary>Failed to send to device</summary>
            SendFailure = -1,
            /// <summary>Device timeout</summary>
            Timeout = -2,
            /// <summary>Unexpected device response</summary>
            UnknownResponse = -3,
            /// <summary>Unknown error type</summary>
            UnknownError = -255,

            None = 0,

            /// <summary>command failure</summary>
            CommandFailed = 1,
            /// <summary>MAC not match(unused)</summary>
            MacNotMatch = 2,
            /// <summary>param error</summary>
            RangeError = 3,
            /// <summary>user cancel(STOP key)</summary>
            UserCancel = 4,
            /// <summary>empty data(CORR key)</summary>
            CorrEmpty = 6,

            /// <summary> F1 key</summary>
            F1Key = 10,
            /// <summary> F2 / F3 key</summary>
            F2F3Key = 11,
            /// <summary> F4 key</summary>
            F4Key = 12,
            /// <summary> CANCEL key</summary>
            CancelKey = 13,
            /// <summary> CORRECT key</summary>
            CorrectKey = 14,
            /// <summary> Enter key</summary>
            EnterKey = 15,
            OblivionKey = 16,

            /// <summary>
            /// Base code for scroll-list choices. A reply code minus FirstOption gives the
            /// zero-based list index, so 102 selects entry 2.
            /// </summary>
            FirstOption = 100,
        }

        /// <summary>
        /// Input modes for the 58 prompt command. AmountInputHelper uses Amount; the other members
        /// are listed here and are not used in this file.
        /// </summary>
        private enum Cpx58PromptInputMode
        {
            Alphanumeric = 2,
            Numeric = 3,
            Password = 5,
            Amount = 6,
            NumericPassword = 7
        }

        private enum DeviceInformationType
        {
            /// <summary>No type digit: the request is "5D." alone</summary>
            Unknown = -1,
            CpxInfo = 0,
            SerialOptions = 1,
            DeviceType = 3,
            AppVersions = 4,
            Contactless = 5,
            E2EE = 6,
            PackageNumber = 7,
            HardwareSerial = 8,
        }

        private enum DeviceOwner
        {
            None = 0,
            MainObject = 1,
            IdleThread = 2,
            BackgroundScript = 3,
        }

        private enum EntryModeEnum
        {
            Unspecified = 0,
            Keyed = 1,
            Msr = 2,
            ClessMsr = 3,
            Emv = 4,
            ClessEmv = 5,
        }

        private enum MsrFallbackReasonCode
        {
            Unspecified = 0,
            EmvNotSupported = 1,
            ChipMalfunction = 2,
            EmvCodeMalfunction = 3,
        }

        private enum RemoveCardReason
        {
            Unspecified = 0,
            TransactionEnd = 1,
            MsrFallback = 2,
        }

        /// <summary>
        /// Unknown is declared equal to InProgress, so the two cannot be told apart at run time,
        /// and ToString on the value 0 may print either name.
        /// </summary>
        private enum SendMessageWaitReplyStatus
        {
            InProgress = 0,
            Unknown = InProgress,
            Success = 1,
            SendFailed = 2,
            Canceled = 3,
            TimedOut = 4,
            UnknownError = 5,
        }

        /// <summary>
        /// Smart-card command codes, stored as a byte. Every listed value fits in a byte.
        /// </summary>
        private enum SmartCardCmdType : byte
        {
            WaitInsert = 4,
            PowerUp = 5,
            WaitInsertPowerUpATR = 7, // Wait for insert, power up, and get ATR 
            PowerUpATR = 8,
            PowerOff = 10,
            WaitRemove = 11,
            PowerOffWaitRemove = 12,
            AsyncCmd = 13,
            CancelCmd = 18,
            Status = 24,
        }

        /// <summary>
        /// Immutable pair of prompt text and an index. The readonly fields are set only by the
        /// constructor.
        /// </summary>
        private struct CpxSecurePrompt
        {
            public readonly string Text;
            public readonly int Index;

            public CpxSecurePrompt(string text, int index)
            {
                Text = text;
                Index = index;
            }
        }

        /// <summary>
        /// Adds CallSubroutine to the message-handler API, so a self-executing command can push a
        /// subroutine script as well as use the timer and owner.
        /// </summary>
        internal interface IScriptCommandApi: IMessageHandlerApi
        {
            void CallSubroutine(CpxEngineScript subroutine);
        }

        /// <summary>
        /// Script command that, when executed, runs the owner's Interac MAC calculation and returns
        /// that method's bool result. The Command text is set only so the command has a readable
        /// label.
        /// </summary>
        private class CalculateMacCommand: CpxScriptCommand
        {
            public CalculateMacCommand()
            {
                Command = "CalculateMac()";
            }

            internal override bool CanSelfExecute
            {
                get { return true; }
            }

            internal override bool SelfExecute(IScriptCommandApi api)
            {
                return api.Owner.CalculateInteracMac();
            }
        }

        /// <summary>
        /// Splits one application-list entry at its first newline into Name and AID. For
        /// "Credit\nA1", Name is "Credit" and AID is "A1". Without a newline, Name and AID both
        /// hold the whole string. Any later newlines stay in AID.
        /// </summary>
        private class ApplicationListEntry
        {
            public readonly string RawDescriptor;
            public readonly string AID;
            public readonly string Name;

            public ApplicationListEntry(string rawEntry)
            {
                RawDescriptor = rawEntry;
                int lineBreak = rawEntry.IndexOf('\n');
                if (lineBreak < 0)
                {
                    AID = rawEntry;
                    Name = AID;
                    return;
                }

                Name = rawEntry.Substring(0, lineBreak);
                AID = rawEntry.Substring(lineBreak + 1);
            }
        }

        /// <summary>
        /// Script command that answers the device's EMV_SELECT_APPLICATION request with the chosen
        /// entry.
        /// </summary>
        private class EmvSelectApplicationReplyCommand : CpxScriptCommand
        {
            private readonly ApplicationListEntry _entry;

            public EmvSelectApplicationReplyCommand(ApplicationListEntry entry)
            {
                _entry = entry;
                Command = string.Format("EMV_SELECT_APPLICATION({0})", entry.RawDescriptor);
            }


            internal override bool CanSelfExecute
            {
                get { return true; }
            }

            /// <summary>
            /// The AID's configuration is looked up before anything is sent. If it is missing, an
            /// exception is thrown and no reply goes out. Otherwise the card type is set from that
            /// config first, so the owner already has it when the reply is sent. The reply carries
            /// the full raw descriptor (name and AID), not just the AID.
            /// </summary>
            internal override bool SelfExecute(IScriptCommandApi api)
            {
                AIDPropertiesEx cfg = api.Owner._configuration.GetAidInfo(_entry.AID);
                if (cfg == null)
                {
                    throw new Exception("Can't find config for AID " + _entry.AID);
                }

                api.Owner.SetCardType(cfg.CardType, cfg);
                return api.Owner.SendEmvAsyncReply(
                    VegaEmvService.EMV_SELECT_APPLICATION,
                    VegaEmvReason.EMV_OK,
                    Encoding.GetBytes(_entry.RawDescriptor), true);
            }
        }

        /// <summary>
        /// Builds and caches the application-selection prompt script and maps the user's list
        /// choice to a reply script.
        /// </summary>
        private class EmvAppSelectionManager: ScriptEngineHelperBase
        {
            private readonly List<ApplicationListEntry> _applist;
            private CpxEngineScript _engineScript = null;

            public EmvAppSelectionManager(CpxMsrDevice owner, List<ApplicationListEntry> applist)
                : base(owner)
            {
                _applist = applist;
            }

            /// <summary>
            /// The first call builds the script from the list and caches it, and later calls return
            /// the same instance. Changes made to the list after the first call therefore do not
            /// reach the displayed menu, although they do affect the index check in InputHandler.
            /// </summary>
            public CpxEngineScript CreateEngineScript()
            {
                List<ApplicationListEntry> applist = _applist;

                if (_engineScript != null)
                    return _engineScript;

                string[] itemList = new string[applist.Count];
                for (int i = 0; i < applist.Count; ++i)
                {
                    itemList[i] = applist[i].Name;
                }

                // Items are shown in list order, so the Nth displayed item corresponds to
                // applist[N] and to reply code FirstOption + N.
                string screenCommand = BuildCpx6CScrollSelect(
                    GetCpxText(ZalroNo.Message.PINPadMessageID.SELECT_APP),
                    itemList,
                    _configuration.B2ConfigObject.Terminal.StandardEntryTimeout);

                CpxEngineScript script = new CpxEngineScript(
                    "HandleEmvSelectApplication_Prompt",
                    InputHandler,
                    new CpxScriptCommand(screenCommand, -1)
                    );

                return _engineScript = script;
            }

            /// <summary>
            /// A timer expiry cancels the device command and ends the payment as a timeout. Other
            /// message types, and standard messages that are not 6C responses, leave result
            /// unchanged.
            /// </summary>
            private void InputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
            {
                if (message.MessageType == CpxMessageType.TimerExpired)
                {
                    _owner.CancelCurrentCommand();
                    TerminatePayment(
                        CreateCancelResult(
                            PaymentCancelReason.Timeout,
                            "Timeout during application prompt"));
                    return;
                }

                if (message.MessageType == CpxMessageType.StandardMessage &&
                    Is6CResponse(message.Data))
                {
                    List<ApplicationListEntry> applist = _applist;

                    CpxInputType input = ParseCpx6CScrollSelectResponse(message.Data);
                    // Valid codes run from FirstOption to FirstOption + Count - 1. With three
                    // apps, 100 to 102 are accepted and 103 falls through to the failure branch.
                    if (input < CpxInputType.FirstOption || input >= CpxInputType.FirstOption + applist.Count)
                    {
                        // CANCEL and CORRECT count as a user cancel. Every other code, including
                        // negative error codes, ends the payment as an internal error.
                        switch (input)
                        {
                            case CpxInputType.CancelKey:
                            case CpxInputType.CorrectKey:
                                TerminatePayment(
                                    CreateCancelResult(
                                        PaymentCancelReason.UserCancel,
                                        "SELECT_APPLICATION list result " + input.ToString()));
                                break;
                            default:
                                TerminatePayment(
                                    CreateFailureResult(
                                        OldMsrEventType.InternalError,
                                        "SELECT_APPLICATION list result " + input.ToString()));
                                break;
                        }
                        return;
                    }

                    // For example, a code of 101 gives index 1. The reply script replaces this one
                    // through a tail call.
                    int selected = input - CpxInputType.FirstOption;
                    result = CpxMessageResult.TailCall(CreateReplyScript(applist[selected]));
                }
            }

            /// <summary>
            /// One-command script with no input handler. Its EmvSelectApplicationReplyCommand
            /// self-executes and sends the EMV reply.
            /// </summary>
            public static CpxEngineScript CreateReplyScript(ApplicationListEntry entry)
            {
                return new CpxEngineScript(
                    "HandleEmvSelectApplication_Reply",
                    null,
                    new EmvSelectApplicationReplyCommand(entry)
                    );
            }
        }
        
        /// <summary>
        /// Generic self-executing EMV reply. The stored service, reason, data and fallback flag are
        /// handed unchanged to SendEmvAsyncReply when the command runs.
        /// </summary>
        private class GenericEmvReplyScriptCommand : CpxScriptCommand
        {
            private VegaEmvService _service;
            private VegaEmvReason _reason;
            private byte[] _data;
            private bool _fallbackIfFailed;

            public GenericEmvReplyScriptCommand(VegaEmvService service, VegaEmvReason reason, byte[] data, bool fallbackIfFailed, int duration)
            {
                Duration = duration;
                _service = service;
                _reason = reason;
                _data = data;
                _fallbackIfFailed = fallbackIfFailed;
                // Builds a readable label such as "EMVREPLY.Service(Reason, 0x" followed by the
                // hex text from HexUtil.HexFromBytes and ")". When data is null, the ", 0x..."
                // part is omitted.
                StringBuilder buf = new StringBuilder();
                buf.Append("EMVREPLY.").Append(service.ToString()).Append('(').Append(reason.ToString());
                if (data != null)
                {
                    buf.Append(", 0x");
                    HexUtil.HexFromBytes(buf, data, 0, data.Length);
                }
                buf.Append(')');
                Command = buf.ToString();
            }

            internal override bool CanSelfExecute
            {
                get { return true; }
            }

            internal override bool SelfExecute(IScriptCommandApi api)
            {
                return api.Owner.SendEmvAsyncReply(_service, _reason, _data, _fallbackIfFailed);
            }
        }

        /// <summary>
        /// Signature for script input handlers. A handler signals what the engine should do next by
        /// assigning result, or leaves it as passed in.
        /// </summary>
        internal delegate void CpxEngineMessageHandler(
            IMessageHandlerApi engine,
            CpxMessage message,
            ref CpxMessageResult result);

        /// <summary>
        /// Result of filtering a device message: keep reading, drop the message, or treat the read
        /// as done.
        /// </summary>
        private enum MessageFilterResult
        {
            KeepReading = -1,
            EatMessage = 0,
            ReadComplete = 1
        }
        
        private delegate bool MessageFilter(MessageInfo mi);

        internal interface IMessageHandlerApi
        {
            CpxMsrDevice Owner { get; }
            void SetTimer(int timeoutMs);
            void ClearTimer();
            void RunNewScript(CpxEngineScript newScript);
        }

        /// <summary>
        /// Parser shape: returns whether the bytes parsed, with the value in the out parameter.
        /// </summary>
        private delegate bool TryParseFunc<T>(byte[] s, out T parsed);

        private partial class AmountInputHelper : UserInputHelper
        {
            /// <summary>
            /// Amount prompt helper. It converts the entered digit string into a decimal and
            /// forwards it to InputResult subscribers.
            /// </summary>
            public AmountInputHelper(CpxMsrDevice owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Add and remove are synchronized on the instance, so concurrent subscriptions do not
            /// lose each other's delegate.
            /// </summary>
            public event AmountInputResultCallback InputResult {
                [MethodImpl(MethodImplOptions.Synchronized)] add { _callback = (AmountInputResultCallback)Delegate.Combine(_callback, value); }
                [MethodImpl(MethodImplOptions.Synchronized)] remove { _callback = (AmountInputResultCallback)Delegate.Remove(_callback, value); }
            }

            private void OnInputResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount)
            {
                // The delegate is copied to a local first, so an unsubscribe between the null
                // check and the call cannot cause a null invocation.
                AmountInputResultCallback callback = _callback;
                if (callback != null)
                    callback(engine, ref result, inputType, amount);
            }

            /// <summary>
            /// Uses the terminal's standard entry timeout and the Amount input mode for the prompt.
            /// </summary>
            public CpxEngineScript BuildSubroutine(string scriptName, ZalroNo.Message.PINPadMessageID message)
            {
                
                int promptTimeout = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
                return BuildSubroutine(
                    scriptName,
                    message,
                    Cpx58PromptInputMode.Amount,
                    promptTimeout,
                    9);
            }

            /// <summary>
            /// The device returns the amount as digits in minor units, so the value is divided by
            /// 100: "1234" becomes 12.34. Empty or null input becomes 0. A non-numeric string would
            /// make decimal.Parse throw. inputType is forwarded unchanged, so subscribers must
            /// check it before trusting the amount.
            /// </summary>
            protected override void OnPromptResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, string userInput)
            {
                decimal amount;

                if (!string.IsNullOrEmpty(userInput))
                {
                    amount = decimal.Parse(
                        userInput,
                        CultureInfo.InvariantCulture) / 100;
                }
                else
                {
                    amount = 0;
                }

                OnInputResult(engine, ref result, inputType, amount);
            }

            public delegate void AmountInputResultCallback(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount);
        }

        /// <summary>
        /// Runs the cashback, tip and confirm-amount steps in that order, skipping any step that is
        /// not allowed, then optionally asks for the account type. Every exit path sets InputType
        /// and StopScript, then raises OperationComplete.
        /// </summary>
        private class CashbackTipConfirmAmountHelper : ScriptEngineHelperBase
        {
            private OperationCompleteCallback _operationComplete;
            public event OperationCompleteCallback OperationComplete {
                [MethodImpl(MethodImplOptions.Synchronized)] add { _operationComplete = (OperationCompleteCallback)Delegate.Combine(_operationComplete, value); }
                [MethodImpl(MethodImplOptions.Synchronized)] remove { _operationComplete = (OperationCompleteCallback)Delegate.Remove(_operationComplete, value); }
            }
            
            /// <summary>
            /// Final outcome read by OperationComplete subscribers. EnterKey means accepted,
            /// CancelKey means cancelled, Timeout means the timer expired, and CorrEmpty means CORR
            /// was pressed when going back was not possible.
            /// </summary>
            public CpxInputType InputType;
            /// <summary>
            /// Becomes true once one amount has been entered. While it is false, CORR ends the flow
            /// instead of restarting it.
            /// </summary>
            private bool enable_correct;


            private void OnOperationComplete(IMessageHandlerApi engine, ref CpxMessageResult result)
            {
                OperationCompleteCallback callback = _operationComplete;
                if (callback != null)
                    callback(engine, ref result, this);
            }

            /// <summary>
            /// The helper passes itself as the last argument so subscribers can read InputType.
            /// </summary>
            public delegate void OperationCompleteCallback(IMessageHandlerApi engine, ref CpxMessageResult result, CashbackTipConfirmAmountHelper helper);

            /// <summary>
            /// Holds -1 until GetConfirmAmountScript computes the total.
            /// </summary>
            private decimal use_amount = -1;

            public CashbackTipConfirmAmountHelper(CpxMsrDevice owner)
                : base(owner)
            {
            }

            private bool IsCashbackAllowed()
            {
                return _owner.IsCashbackAllowed();
            }

            private bool IsTipAllowed()
            {
                return _owner.IsTipAllowed();
            }

            /// <summary>
            /// Entry point, also used to restart after CORR. It resets enable_correct so the first
            /// screen cannot go back. It does not clear amounts stored on earlier passes; those are
            /// overwritten only when a screen is answered again.
            /// </summary>
            public CpxEngineScript GetFirstScript()
            {
                enable_correct = false;
                if (IsCashbackAllowed())
                {
                    return GetCashbackScript();
                }
                if (IsTipAllowed())
                {
                    return GetTipScript();
                }
                return GetConfirmAmountScript();
            }


            private CpxEngineScript GetCashbackScript()
            {
                AmountInputHelper helper = new AmountInputHelper(_owner);
                CpxEngineScript script = helper.BuildSubroutine(
                    "PromptForCashback",
                    ZalroNo.Message.PINPadMessageID.CASHBACK_AMOUNT
                    );

                // Each call creates a new AmountInputHelper with a fresh subscription, so repeated
                // restarts do not stack handlers on one helper.
                helper.InputResult += new AmountInputHelper.AmountInputResultCallback(cashback_helper_InputResult);

                return script;
            }

            /// <summary>
            /// A successful entry arrives as None. Any other code, such as a cancel, timeout, or
            /// CORR on the first screen, stops the script with that code left in InputType.
            /// </summary>
            private void cashback_helper_InputResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount)
            {
                CpxInputType input = InputType = inputType;

                if ((enable_correct) &&
                    ((input == CpxInputType.CorrEmpty) || (input == CpxInputType.CorrectKey)))
                {
                    // corr pressed; looping
                    result = CpxMessageResult.TailCall(GetFirstScript());
                    return;
                }

                // Stores the cashback, then moves on to the tip prompt if tips are allowed,
                // otherwise straight to confirmation.
                if (input == CpxInputType.None)
                {
                    enable_correct = true;
                    _cashbackAmount = amount;

                    CpxEngineScript next;
                    if (IsTipAllowed())
                    {
                        next = GetTipScript();
                    }
                    else
                    {
                        next = GetConfirmAmountScript();
                    }
                    result = CpxMessageResult.TailCall(next);
                    return;
                }

                result = CpxMessageResult.StopScript;
                OnOperationComplete(engine, ref result);
            }


            private CpxEngineScript GetTipScript()
            {
                AmountInputHelper helper = new AmountInputHelper(_owner);
                CpxEngineScript script = helper.BuildSubroutine(
                    "PromptForTip",
                    ZalroNo.Message.PINPadMessageID.TIP_AMOUNT);
                helper.InputResult += new AmountInputHelper.AmountInputResultCallback(tip_helper_InputResult);

                return script;
            }

            /// <summary>
            /// Same rules as the cashback handler: CORR restarts when enabled, None stores the tip
            /// and goes to confirmation, and anything else stops.
            /// </summary>
            private void tip_helper_InputResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount)
            {
                CpxInputType input = InputType = inputType;

                if ((enable_correct) &&
                    ((input == CpxInputType.CorrEmpty) || (input == CpxInputType.CorrectKey)))
                {
                    // corr pressed; looping
                    result = CpxMessageResult.TailCall(GetFirstScript());
                    return;
                }

                if (input == CpxInputType.None)
                {
                    enable_correct = true;
                    _tipAmount = amount;
                    result = CpxMessageResult.TailCall(GetConfirmAmountScript());
                    return;
                }

                result = CpxMessageResult.StopScript;
                OnOperationComplete(engine, ref result);
                return;
            }


            /// <summary>
            /// The total is the original amount plus any cashback and tip, with missing values
            /// counted as 0. For example, 20.00 + 5.00 + 2.50 gives 27.50. It is written to the
            /// payment state before the prompt is shown and is displayed with the current culture's
            /// currency format.
            /// </summary>
            private CpxEngineScript GetConfirmAmountScript()
            {
                use_amount = _origPaymentAmount + (_cashbackAmount ?? 0) + (_tipAmount ?? 0);

                _owner._paymentState.FinalPaymentAmount = use_amount;

                string userText = GetCpxTransactionDesc();
                string promptLabel1 = GetCpxText(ZalroNo.Message.PINPadMessageID.CONFIRM_AMOUNT);
                string promptLabel2 = use_amount.ToString("C");
                string yesnoline = GetYesNoLine(enable_correct);

                int resultTimeout = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
                // Formatted with the invariant culture, so a timeout of 30 always yields
                // "TIMEOUT.30". It is queued before the prompt so the prompt runs under that
                // timeout.
                string com_timeout = "TIMEOUT." + resultTimeout.ToString("D", CultureInfo.InvariantCulture);

                string com_prompt = BuildCpx58Mode01(
                    userText,
                    promptLabel1,
                    promptLabel2,
                    yesnoline,
                    true);

                return new CpxEngineScript(
                    "ConfirmAmount",
                    ConfirmAmountInputHandler,
                    new CpxScriptCommand(com_timeout),
                    new CpxScriptCommand(com_prompt, -1));
            }

            /// <summary>
            /// A timer expiry cancels the device command and finishes with Timeout. Messages that
            /// are not 58 responses are ignored and leave result unchanged.
            /// </summary>
            private void ConfirmAmountInputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
            {
                if (message.MessageType == CpxMessageType.TimerExpired)
                {
                    _owner.CancelCurrentCommand();
                    InputType = CpxInputType.Timeout;
                    result = CpxMessageResult.StopScript;
                    OnOperationComplete(engine, ref result);
                    return;
                }

                if (message.MessageType == CpxMessageType.StandardMessage)
                {
                    if (Is58Response(message.Data))
                    {
                        CpxInputType input = InputType = ParseCpx58Mode1Response(message.Data);
                        switch (input)
                        {
                            // Accepting the amount commits use_amount as the final amount before
                            // the optional account-type step, so that step sees the confirmed
                            // total.
                            case CpxInputType.F1Key:
                            case CpxInputType.EnterKey:
                                _finalPaymentAmount = use_amount;
                                if (_owner.ShouldPromptForAccountType())
                                {
                                    result = CpxMessageResult.TailCall(GetAccountTypeScript());
                                    return;
                                }
                                
                                // F1 is reported as EnterKey so subscribers only need to check one
                                // "accepted" code.
                                InputType = CpxInputType.EnterKey;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            case CpxInputType.F4Key:
                            case CpxInputType.CancelKey:
                                InputType = CpxInputType.CancelKey;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            // With enable_correct set, CORR goes back to the start. Otherwise the
                            // flow stops with CorrEmpty.
                            case CpxInputType.F2F3Key:
                            case CpxInputType.CorrectKey:
                                if (enable_correct)
                                {
                                    result = CpxMessageResult.TailCall(GetFirstScript());
                                    return;
                                }

                                InputType = CpxInputType.CorrEmpty;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            // Any other positive key redraws the same confirmation screen. Zero or
                            // negative codes (None, Timeout, SendFailure and so on) stop the
                            // script with that code.
                            default:
                                if (input > 0)
                                {
                                    result = CpxMessageResult.TailCall(GetConfirmAmountScript());
                                    return;
                                }
                                else
                                {
                                    InputType = input;
                                    result = CpxMessageResult.StopScript;
                                    OnOperationComplete(engine, ref result);
                                    return;
                                }
                        }
                    }
                }
            }
            /// <summary>
            /// Builds the bottom line by copying labels into a copy of the blank line at column 0
            /// (CHEQ) and column 13 (SAV). The CORR label is placed at column 6 only when going
            /// back is possible.
            /// </summary>
            private CpxEngineScript GetAccountTypeScript()
            {
                char[] bufLine = CpxBlankLine.ToCharArray();

                string sLine1 = GetCpxText(ZalroNo.Message.PINPadMessageID.CHEQ);
                string sLine2 = GetCpxText(ZalroNo.Message.PINPadMessageID.SAV);
                string sLine3 = GetCpxText(ZalroNo.Message.PINPadMessageID.CORR);

                sLine1.CopyTo(0, bufLine, 0, sLine1.Length);
                sLine2.CopyTo(0, bufLine, 13, sLine2.Length);
                if (enable_correct) sLine3.CopyTo(0, bufLine, 6, sLine3.Length);
                string promptLabel1 = GetCpxText(ZalroNo.Message.PINPadMessageID.SELECT_ACCOUNT);
                string promptLabel2 = CpxBlankLine;
                string promptLabel3 = CpxBlankLine;
                string promptLabel4 = new string(bufLine);

                int resultTimeout = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
                string com_timeout = "TIMEOUT." + resultTimeout.ToString("D", CultureInfo.InvariantCulture);
                string com_prompt = BuildCpx58Mode01(
                    promptLabel1,
                    promptLabel2,
                    promptLabel3,
                    promptLabel4,
                     true);
                return new CpxEngineScript(
                    "AccountType",
                    AccountTypeInputHandler,
                    new CpxScriptCommand(com_timeout),
                    new CpxScriptCommand(com_prompt, -1));
            }

            /// <summary>
            /// F1 chooses Checking and F4 chooses Savings, and both are reported as EnterKey. Here
            /// F4 is not a cancel, unlike on the confirm screen; only the CANCEL key cancels.
            /// </summary>
            private void AccountTypeInputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
            {
                if (message.MessageType == CpxMessageType.TimerExpired)
                {
                    _owner.CancelCurrentCommand();
                    InputType = CpxInputType.Timeout;
                    result = CpxMessageResult.StopScript;
                    OnOperationComplete(engine, ref result);
                    return;
                }

                if (message.MessageType == CpxMessageType.StandardMessage)
                {
                    if (Is58Response(message.Data))
                    {
                        CpxInputType input = InputType = ParseCpx58Mode1Response(message.Data);
                        switch (input)
                        {
                            case CpxInputType.F1Key:
                                _owner._accountType = AccountType.Checking;
                                InputType = CpxInputType.EnterKey;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            case CpxInputType.F4Key:
                                _owner._accountType = AccountType.Savings;
                                InputType = CpxInputType.EnterKey;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            case CpxInputType.CancelKey:
                                InputType = CpxInputType.CancelKey;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            // CORR returns to the start when enabled, matching the drawn CORR
                            // label. Otherwise it stops with CorrEmpty.
                            case CpxInputType.F2F3Key:
                            case CpxInputType.CorrectKey:
                                if (enable_correct)
                                {
                                    result = CpxMessageResult.TailCall(GetFirstScript());
                                    return;
                                }

                                InputType = CpxInputType.CorrEmpty;
                                result = CpxMessageResult.StopScript;
                                OnOperationComplete(engine, ref result);
                                return;

                            // Unlisted positive keys redraw the account prompt. Zero or negative
                            // codes end the flow with that code in InputType.
                            default:
                                if (input > 0)
                                {
                                    result = CpxMessageResult.TailCall(GetAccountTypeScript());
                                    return;
                                }
                                else
                                {
                                    InputType = input;
                                    result = CpxMessageResult.StopScript;
                                    OnOperationComplete(engine, ref result);
                                    return;
                                }
                        }
                    }
                }
            }
        }
    }
}
