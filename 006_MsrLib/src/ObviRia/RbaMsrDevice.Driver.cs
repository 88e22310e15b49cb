/*
 * Builds, sends and parses the text messages exchanged with the RBA device, and drives it through
 * start-up, payment entry, host responses and card reads. Each request is a code such as "60."
 * followed by fields separated by FS or GS characters. It goes out through SendMessage, through
 * SendMessageWaitReply with a predicate that picks out the reply, or through
 * SendWaitAndParseMessage with a parse delegate that both spots and decodes the reply.
 * PreInitialize retries taking the device offline, and Initialize then reads unit data, health,
 * key status and configuration into fields such as _compatFlags, _emvEnabled, _clessMode and the
 * rbacfg_ flags, which the payment methods consult later. A payment begins in BeginPayment, which
 * runs DoBeginPayment. It then continues in ProcessHostResponse, which either completes it or
 * hands chip data back to the device, while GotoIdleState and SetStateIdle return the device to
 * idle.
 */
using System;
using System.Collections.Generic;
using System.Text;

using MsrLib;
using OperaServiceLibrary.SyroLix;
using MsrLib.Logging;
using MsrLib.Rba;

namespace ObviRia
{
    /// <summary>
    /// low-level driver for the RBA device
    /// </summary>
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice
    {
        /// <summary>
        /// Sends "10." plus one digit chosen by clearDisplay, so true gives "10.1" and false gives
        /// "10.0"; the result is whatever SendMessage reports.
        /// </summary>
        public bool HardReset(bool clearDisplay)
        {
            // The flag is set before the send and is not cleared here, so it stays true even when
            // SendMessage fails.
            _ignoreOneReset = true;
            LogMessage(MsrLogLevel.Debug3, "Setting _ignoreOneReset = true");

            StringBuilder sb = new StringBuilder("10.", 4);
            sb.Append(clearDisplay ? '1' : '0');

            return SendMessage(sb.ToString());
        }

        /// <summary>
        /// Leaves a transaction by always sending the advertising request, even in alternate
        /// on-demand mode, because it passes false for honorOnDemandMode.
        /// </summary>
        bool ExitTransactionState()
        {
            return GotoIdleState(false);
        }

        bool GotoIdleState()
        {
            return GotoIdleState(true);
        }

        /// <summary>
        /// When alternate on-demand mode is configured and honorOnDemandMode is true, no message is
        /// sent and success is reported as true; otherwise the result of EnterAdvertisingMode is
        /// returned.
        /// </summary>
        bool GotoIdleState(bool honorOnDemandMode)
        {
            bool success;

            // if we're in "on demand" mode, don't enable ads
            if (rbacfg_AlternateOnDemandMode && honorOnDemandMode)
            {
                success = true;
            }
            else
            {
                success = EnterAdvertisingMode();
            }

            // The idle state is set whether or not the advertising request succeeded, so the
            // caller sees the failure only through the return value.
            SetStateIdle();

            return success;
        }

        /// <summary>
        /// Lets any user-input operation in progress react to the device going idle before the base
        /// class changes the state.
        /// </summary>
        protected override void SetStateIdle()
        {
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.PostDeviceIdle();
            }

            base.SetStateIdle();
        }

        public bool EnterAdvertisingMode()
        {
            return SendMessage("30.");
        }

        /// <remarks>
        /// Specify number of 'ads' to show,
        /// <br/>or pass 0 or a negative value for the device default
        /// </remarks>
        public bool EnterAdvertisingMode(int numAds)
        {
            // Zero or negative counts send the bare "30." request; a count of 3 sends "30.3".
            string arg;

            if (numAds <= 0)
            {
                arg = "30.";
            }
            else
            {
                arg = "30." + numAds.ToString();
            }

            return SendMessage(arg);
        }

        /// <summary>
        /// Parse delegate for the "22." request: the text after the prefix is split on FS_array, so
        /// "22.&lt;name&gt;FS&lt;version&gt;" yields a two-element array, and Initialize reads
        /// element 0 as the name and element 1 as the version.
        /// </summary>
        bool ParseApplicationIdMessage(string message, out string[] appid)
        {
            if (message.StartsWith("22.", StringComparison.Ordinal))
            {
                appid = message.Substring(3).Split(FS_array);
                return true;
            }
            else
            {
                // Any other message yields false with a null array.
                appid = null;
                return false;
            }
        }

        /// <summary>
        /// Replies to 60./61./29. carry a status digit right after the id ('2' = success, the
        /// WriteConfigResult codes). A 61. reply then repeats group and index, each ended by GS,
        /// before the value; a 29. reply repeats '0' and the 6-digit variable id before the value.
        /// A failed read still matches its request, with a null value.
        /// </summary>
        static bool TryParseWriteConfigResponse(string message, out WriteConfigResult result)
        {
            // Returns true for every "60." reply, with or without a status digit, so a failed
            // write still ends the wait. For "60.2" the digit 2 is cast straight to
            // WriteConfigResult, and a reply with no digit after the prefix leaves Unspecified.
            result = WriteConfigResult.Unspecified;
            if (!message.StartsWith("60.", StringComparison.Ordinal))
            {
                return false;
            }

            if (message.Length > 3 && char.IsDigit(message[3]))
            {
                result = (WriteConfigResult)(message[3] - '0');
            }
            return true;
        }

        static bool TryParseReadConfigResponse(string message, out string value)
        {
            value = null;
            if (!message.StartsWith("61.", StringComparison.Ordinal))
            {
                return false;
            }

            // The split is capped at three parts so that GS characters inside the value stay in
            // it. For "61.2<group>GS<index>GSabc" the parts are "2<group>", "<index>" and "abc".
            string[] parts = message.Substring(3).Split(GS_array, 3);
            // Only a first part that starts with the status digit '2' fills in the value; any
            // other status still returns true, leaving value null.
            if (parts.Length == 3 && parts[0].Length > 0 && parts[0][0] == '2')
            {
                value = parts[2];
            }
            return true;
        }

        static bool TryParseReadVariableResponse(string message, out string value)
        {
            value = null;
            if (!message.StartsWith("29.", StringComparison.Ordinal))
            {
                return false;
            }

            // Offset 11 is the 3-character prefix, the status digit, the '0' and the 6-character
            // variable id, so "29.20" + six id characters + "abc" gives "abc". A shorter reply, or
            // one with a status other than '2', leaves value null.
            if (message.Length >= 11 && message[3] == '2')
            {
                value = message.Substring(11);
            }
            return true;
        }

        /// <summary>
        /// Returns null when ParseApplicationIdMessage never produces an array, which Initialize
        /// treats as a failure.
        /// </summary>
        string[] GetApplicationId(int timeout)
        {
            string[] appid;
            SendWaitAndParseMessage("22.", timeout, ParseApplicationIdMessage, out appid);
            return appid;
        }

        WriteConfigResult WriteConfigSetting(RbaConfigParam paramId, string value, int timeoutMs)
        {
            if (value == null) {
                throw new ArgumentNullException("value");
            }

            if ((paramId.GroupId == null) || (paramId.IndexId == null)) {
                throw new ArgumentException("paramId contains a null GroupId or IndexId!", "paramId");
            }

            StringBuilder sb = new StringBuilder(5 + paramId.GroupId.Length + paramId.IndexId.Length + value.Length);
            sb.Append("60.");
            sb.Append(paramId.GroupId);
            sb.Append('\u001D');
            sb.Append(paramId.IndexId);
            sb.Append('\u001D');
            sb.Append(value);

            // The anonymous delegate adapts the static parser to the
            // TryParseFunc<WriteConfigResult> signature that SendWaitAndParseMessage expects.
            TryParseFunc<WriteConfigResult> tpf = delegate(string s, out WriteConfigResult r)
            {
                return TryParseWriteConfigResponse(s, out r);
            };

            WriteConfigResult result;

            // A false return from the send-and-wait is reported as CommError. Otherwise the caller
            // gets the device's own status, which is Unspecified when the reply carried no digit.
            if (SendWaitAndParseMessage(sb.ToString(), timeoutMs, tpf, out result) == false)
            {
                result = WriteConfigResult.CommError;
            }

            return result;
        }

        /// <summary>
        /// Reads one parameter with "61.&lt;group&gt;GS&lt;index&gt;" and returns the value, or
        /// null when the reply's status was not '2'; ReadSetting builds its defaulting on this
        /// null.
        /// </summary>
        string GetConfigSetting(RbaConfigParam paramId, int timeoutMs)
        {
            if ((paramId.GroupId == null) || (paramId.IndexId == null)) {
                throw new ArgumentException("paramId contains a null GroupId or IndexId!", "paramId");
            }

            StringBuilder sb = new StringBuilder(4 + paramId.GroupId.Length + paramId.IndexId.Length);
            sb.Append("61.");
            sb.Append(paramId.GroupId);
            sb.Append('\u001D');
            sb.Append(paramId.IndexId);

            TryParseFunc<string> tpf = delegate(string s, out string v) {
                return TryParseReadConfigResponse(s, out v);
            };

            string text;

            // The return value of SendWaitAndParseMessage is not checked, so only the text left in
            // the out parameter reports success.
            SendWaitAndParseMessage(sb.ToString(), timeoutMs, tpf, out text);
            return text;
        }

        /// <summary>
        /// The id must be exactly six characters and is sent as "29.00" plus the id, an
        /// 11-character request such as "29.00" followed by "123456".
        /// </summary>
        string GetVariable(string varId, int timeoutMs)
        {
            if (varId == null) {
                throw new ArgumentNullException("varId");
            }

            if (varId.Length != 6) {
                throw new ArgumentException("Variable IDs must be exactly 6 characters long!", "varId");
            }

            StringBuilder sb = new StringBuilder(9);
            sb.Append("29.00");
            sb.Append(varId);

            TryParseFunc<string> tpf = delegate(string s, out string v)
            {
                return TryParseReadVariableResponse(s, out v);
            };

            string text;
            SendWaitAndParseMessage(sb.ToString(), timeoutMs, tpf, out text);
            return text;
        }

        /// <remarks>This just factors out a chunk of code from the following
        /// two methods: <see cref="SetVariable(bool, string, string)"/> and
        /// <see cref="SetVariable"/>.</remarks>
        void SetVariableCommon(StringBuilder sb, bool sendResponse, string varid)
        {
            // Writes the "28." header: '1' when sendResponse is true and '9' otherwise, then '0',
            // then the id left-padded with zeros to six characters. For varid "123" with
            // sendResponse false this gives "28.90000123", and the value follows.
            sb.Append("28.");
            sb.Append(sendResponse ? '1' : '9');
            sb.Append('0');

            // An id already six characters long gives a pad of zero, so nothing is added. The
            // callers reject ids longer than six before calling, so the pad is never negative
            // here.
            int pad = 6 - varid.Length;
            if (pad > 0) {
                sb.Append('0', pad);
            }

            sb.Append(varid);
        }

        bool SetVariable(bool sendResponse, string varid, string value)
        {
            // Ids over six characters are refused before anything is built or sent.
            if (varid.Length > 6)
            {
                throw new InvalidOperationException("variable IDs must not exceed 6 characters");
            }

            // A null value is sent as an empty value, so the message is just the 11-character
            // header. DoBeginPayment uses the empty form to clear the approved amount.
            if (value == null)
            {
                value = "";
            }

            StringBuilder sb = new StringBuilder(9 + value.Length);

            SetVariableCommon(sb, sendResponse, varid);
            sb.Append(value);

            return SendMessage(sb.ToString());
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2241")]
        bool SetVariable(bool sendResponse, string varid, IFormatProvider fmt, string format, params object[] args)
        {
            if (varid.Length > 6)
            {
                throw new InvalidOperationException("variable IDs must not exceed 6 characters");
            }

            StringBuilder sb = new StringBuilder(9 + format.Length);

            SetVariableCommon(sb, sendResponse, varid);
            // The value text is produced by AppendFormat with the given provider, so
            // culture-dependent formatting follows fmt rather than the current culture.
            sb.AppendFormat(fmt, format, args);

            return SendMessage(sb.ToString());
        }

        /// <summary>
        /// Ordinal prefix test used by Initialize when scanning the key status lines.
        /// </summary>
        static bool StartsWith(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reply predicate for SendMessageWaitReply: any message starting with "34." is taken as
        /// the answer.
        /// </summary>
        static bool Is34Response(string msg)
        {
            return msg.StartsWith("34.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Sends "34." plus arg with DefaultTimeout and returns the reply text after the "34."
        /// prefix, so a reply of "34.xyz" yields "xyz". It returns null when no reply is returned
        /// or the reply lacks the prefix.
        /// </summary>
        string Send34Message(string arg)
        {
            string command = "34." + arg;
            string response;

            response = SendMessageWaitReply(command, DefaultTimeout, Is34Response);

            if (response == null)
            {
                return null;
            }
            else if (!response.StartsWith("34.", StringComparison.Ordinal))
            {
                return null;
            }
            else
            {
                return response.Substring(3);
            }
        }



        #region "MsrLib" implementation

        /// <summary>
        /// Repeats SetOffline until it succeeds or InitialTimeout milliseconds have passed; the
        /// deadline is kept as a tick count.
        /// </summary>
        public override void PreInitialize()
        {
            log.LogMessage(MsrLogLevel.Debug1, "Trying to attach to RBA device: {0}", DevicePath);

            // Comparing the difference (timeout - Environment.TickCount) with zero, instead of
            // comparing the two tick values, keeps the loop correct when the int tick count wraps
            // past Int32.MaxValue.
            int timeout = Environment.TickCount + InitialTimeout;
            bool succeed = false;
            while (!succeed && (timeout - Environment.TickCount) > 0)
            {
                succeed = SetOffline();

                if (!succeed)
                {
                    // Only a timeout or a write failure is retried; any other error ends the loop
                    // at once and falls through to the error report below.
                    if ((LastError != MsrErrors.DeviceTimedOut) && (LastError != MsrErrors.WriteFailed))
                    {
                        break;
                    }
                }
            }

            if (!succeed)
            {
                log.LogMessage(MsrLogLevel.Error, "PreInitialize(): Device did not respond to initial 'Offline' request (00.0000)");
                ThrowLastError("SetOffline");
            }
        }

        /// <summary>
        /// Reads a configuration value and substitutes defaultValue when the read yields null,
        /// logging a warning either way. It returns null only when defaultValue is null, which is
        /// why callers passing a non-null default always get a string.
        /// </summary>
        string ReadSetting(string paramDesc, RbaConfigParam paramId, string defaultValue)
        {
            string val = GetConfigSetting(paramId, DefaultTimeout);
            if (val == null) {
                string message;

                // The longer format also reports the default being used; both formats are given
                // all three arguments.
                if (defaultValue != null)
                {
                    message = "Error reading {0} setting ({1}), using '{2}'";
                }
                else
                {
                    message = "Error reading {0} setting ({1})";
                }

                log.LogMessage(MsrLogLevel.Warning, message, paramDesc, paramId, defaultValue);
                val = defaultValue;
            }

            return val;
        }

        private void SetCurrentDateTime()
        {
            DateTime now = DateTime.Now;

            // close to midnight, zero the time first so the date change
            // does not roll over while the values are being set

            if (now.Date != now.AddSeconds(5).Date)
            {
                // The date and time are both formatted from the same captured instant. For
                // example, at 23:59:57 AddSeconds(5) lands on the next day, so this three-step
                // order is used; at any time more than five seconds before midnight the else
                // branch sends the time and then the date.
                SetVariable(false, RbaVar_LocalTime, "000000");
                SetVariable(false, RbaVar_LocalDate, now.ToString("MMddyy"));
                SetVariable(false, RbaVar_LocalTime, now.ToString("HHmmss"));
            }
            else
            {
                SetVariable(false, RbaVar_LocalTime, now.ToString("HHmmss"));
                SetVariable(false, RbaVar_LocalDate, now.ToString("MMddyy"));
            }
        }

        /// <summary>
        /// Runs the device set-up in a fixed order, and every failure that reaches ThrowLastError
        /// stops it before _initialized is set at the end.
        /// </summary>
        public override void Initialize(bool laneOpen)
        {
            log.LogMessage(MsrLogLevel.Debug1, "Performing main initialization of RBA device; laneOpen = {0}", laneOpen);

            // set current date and time
            SetCurrentDateTime();

            // get RBA version
            string version;
            // The fixed unit data is split on FS_array; field 8 is used as the RBA version for
            // GetCompatFlags, and field 1 as the model number.
            string[] fixedUnitData = GetFixedUnitData().Split(FS_array);
            version = fixedUnitData[8];
            _compatFlags = GetCompatFlags(version);

            log.LogMessage(MsrLogLevel.Verbose, "RBA version: {0} Compat flags: {1}", version, _compatFlags);

            // For the "iUC285" model, transaction mode is emulated; DoBeginPayment then calls
            // StartFakeTransaction instead of HardReset and skips the inserted-card check.
            string modelNo = fixedUnitData[1];
            if (modelNo == "iUC285")
            {
                _fakeTransMode = true;

                log.LogMessage(MsrLogLevel.Verbose, "Device is {0}, will emulate transaction mode", modelNo);
            }

            // NB this must be done BEFORE any config settings are written
            string healthString = GetHealthStats();
            // The health reply keeps its "55." prefix, which is cut off before the FS split. The
            // pen status field at HealthStats_PenStatus_Idx turns on signature capture whenever it
            // differs from the unsupported marker.
            if (healthString == null)
            {
                ThrowLastError("GetHealthStats");
                return;
            }
            healthString = healthString.Substring(3); // ignore '55.' prefix
            string[] health = healthString.Split(FS_array);

            if (health[HealthStats_PenStatus_Idx] != HealthStatus_PenStatus_Unsupported)
            {
                log.LogMessage(MsrLogLevel.Verbose, "Device appears to be sigcap-enabled.");
                _sigcapEnabled = true;
            }

            // find out whether we have an OnGuard key and the master keys
            string simd = GetVariable(RbaVar_SimdStatus, DefaultTimeout);
            // The key status is a newline-separated list, and one line is examined at a time.
            if (simd == null) {
                ThrowLastError("GetVariable(RbaVar_SimdStatus)");
            }

            log.LogMessage(MsrLogLevel.Debug3, "SIMD status: {0}", simd);

            int keys = 0;
            // A line starting with "KSN_4", in any letter case, marks the OnGuard key as present.
            foreach (string key in simd.Split('\n')) {
                if (key.StartsWith("KSN_4", StringComparison.OrdinalIgnoreCase)) {
                    _hasOnguardKey = true;
                }
                else if (StartsWith(key, "KCV_M") && (key.Length > 5)) {
                    // The character after "KCV_M" becomes a bit number: "KCV_M0" sets bit 0 (value
                    // 1) and "KCV_M1" sets bit 1 (value 2).
                    int i = key[5] - '0';	// master key
                    keys |= 1 << i;			// set appropriate bit for tracking MKs
                }
            }

            if (!_hasOnguardKey) {
                log.LogMessage(MsrLogLevel.Warning, "Attached device does not have an OnGuard key injected");
            }

            // Both bits 0 and 1 must be set, as when both "KCV_M0" and "KCV_M1" appear, before the
            // Interac master keys count as present.
            if ((keys & 3) == 3) {				// found both MKs
                log.LogMessage(MsrLogLevel.Information, "Attached device has master keys");
                _have_interac_keys = true;
            }


            // configuration

            // SaveStateOn20x
            string send_setstate = ReadSetting("SaveStateOn20x", RbaConfig_SaveStateOn20x, "0");
            if (send_setstate == null) {
                ThrowLastError("ReadSetting(SaveStateOn20x)");
            }
            // Only the exact text "1" enables the option; "0", any other value, or the "0" default
            // leave it off.
            rbacfg_SaveStateOn20x = send_setstate == "1";
            log.LogMessage(MsrLogLevel.Debug3, "Save state on 20.x: {0} ({1})", send_setstate, rbacfg_SaveStateOn20x);


            // AuthCompleteFormTimer
            string send_timer = ReadSetting("AuthCompleteFormTimer", RbaConfig_AuthCompleteFormTimer, "25");
            if (send_timer == null) {
                ThrowLastError("ReadSetting(AuthCompleteFormTimer)");
            }
            // Int32.Parse throws FormatException if the device returns a non-numeric value, and
            // "25" is used when the read fails.
            rbacfg_AuthCompleteFormTimer = Int32.Parse(send_timer);

            // AlternateOnDemandMode
            string send_altonDemand = ReadSetting("AlternateOnDemandMode", RbaConfig_AlternateOnDemandMode, "0");
            if (send_altonDemand == null) {
                ThrowLastError("ReadSetting(AlternateOnDemandMode)");
            }
            rbacfg_AlternateOnDemandMode = send_altonDemand == "1";
            log.LogMessage(MsrLogLevel.Debug3, "Alternate on-demand mode: {0} ({1})", send_altonDemand, rbacfg_AlternateOnDemandMode);

            // Post-transaction behavior
            string send_ptb = ReadSetting("PostTransactionBehavior", RbaConfig_PostTransactionBehavior, "0");
            if (send_ptb == null) {
                ThrowLastError("ReadSetting(PostTransactionBehavior)");
            }

            // The parsed number is cast to PostTransactionBehavior without a range check, so a
            // value outside the enum is kept as a bare number.
            int ptb_value = Int32.Parse(send_ptb);
            rbacfg_PostTransactionBehavior = (PostTransactionBehavior)ptb_value;
            log.LogMessage(MsrLogLevel.Debug3, "Post-transaction behavior: {0} ({1})", send_ptb, rbacfg_PostTransactionBehavior);

            // SpinTheBin
            string rbacfg_spinTheBin = ReadSetting("SpinTheBinMode", RbaConfig_SpinTheBin, "0");
            if (rbacfg_spinTheBin == null) {
                ThrowLastError("ReadSetting(SpinTheBinMode)");
            }
            // Unlike the other flags, this option is on for every value except "0", including an
            // empty value.
            rbacfg_spinTheBinEnabled = rbacfg_spinTheBin != "0";		// enable if set to anything except 0
            log.LogMessage(MsrLogLevel.Debug3, "Spin-The-BIN mode: {0} (Enabled = {1})", rbacfg_spinTheBin, rbacfg_spinTheBinEnabled);


            // reply format (written every time so we know what format to expect back)
            WriteConfigResult wcr = WriteConfigSetting(RbaConfig_Version23xReply, "1", DefaultTimeout);
            // The reply format and reset response settings are written with "1" on each start-up,
            // and any result other than Success ends initialization.
            if (wcr != WriteConfigResult.Success) {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): WriteConfigSetting(Version23xReply) failed: {0}!", wcr);
                ThrowLastError("WriteConfigSetting(Version23xReply)");
            }

            // set reset message type
            wcr = WriteConfigSetting(RbaConfig_ResetResponse, "1", DefaultTimeout);
            if (wcr != WriteConfigResult.Success) {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): WriteConfigSetting(RbaConfig_ResetResponse) failed: {0}!", wcr);
                ThrowLastError("WriteConfigSetting(RbaConfig_ResetResponse)");
            }

            // EnableKludges
            string kludges = ReadSetting("EnableKludges", RbaConfig_EnableKludges, "0");
            // The value is trimmed, and an empty result leaves _kludges at its current value; a
            // non-numeric value makes int.Parse throw.
            kludges = kludges.Trim();
            if (kludges.Length > 0) {
                int kludgeBits;
                kludgeBits = int.Parse(kludges);
                _kludges = (KludgeOptions)kludgeBits;
            }
            log.LogMessage(MsrLogLevel.Information, "Initialize(): Enabled kludges: {0}", _kludges);

            // TransArmor key ID
            keyId = GetConfigSetting(RbaConfig_TransArmorKeyId, DefaultTimeout);
            // The key id is read with GetConfigSetting directly, so there is no default and a
            // failed read stops initialization.
            if (keyId == null) {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): GetVariable(TransArmorKeyId) failed or timed out!");
                ThrowLastError("GetVariable(TransArmorKeyId)");
            }
            log.LogMessage(MsrLogLevel.Information, "key ID is {0}", keyId);

            // application ID
            string[] appId = GetApplicationId(DefaultTimeout);
            if (appId == null) {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): Application ID Request failed or timed out!");
                ThrowLastError("GetApplicationId");
            }
            // Element 0 is logged as the application name and element 1 as its version.
            log.LogMessage(MsrLogLevel.Information, "Application ID: Name={0} Version={1}", appId[0], appId[1]);

            // Contactless mode
            // We want to restore whatever was there before us when we're done:
            _clessMode = ReadSetting("ContactlessMode", RbaConfig_ContactlessMode, "0");
            // An empty or "0" contactless mode is stored as null, meaning nothing needs to be
            // restored; any other value is kept so it can be restored later.
            if (_clessMode == "" ||
                _clessMode == "0") {
                _clessMode = null;
            }

            if (_clessMode != null) {
                _restoreClessMode = true;
            }

            // Decide whether to handle Canadian debit cards ("interac")
            string province = ReadSetting("TerminalCountry", RbaConfig_TerminalCountry, "0");
            // The Interac setting is read only when the terminal country setting is "1"; otherwise
            // rbacfg_interac_enabled keeps its current value.
            if (province == "1") {
                string interac = ReadSetting("InteracEnabled", RbaConfig_InteracEnabled, "0");
                if (interac == "1") {
                    rbacfg_interac_enabled = true;
                    log.LogMessage(MsrLogLevel.Verbose, "Interac (Canadian debit) enabled");
                }
            }

            // Always restore prompt type when we're done:
            _restorePrompts.Add("311");

            // Check for EMV
            string emv = ReadSetting("EmvEnabled", RbaConfig_EmvEnabled, "");
            log.LogMessage(MsrLogLevel.Information, "EMV transactions supported: {0}", emv);
            // The default is an empty string, so a failed read leaves EMV disabled; only "1"
            // enables it.
            _emvEnabled = emv == "1";

            // If the lane is closed at the time, don't advertise, and send the RBA device offline:
            SetupInteracSupport();
            // Lane open/closed handling runs only after Interac support has been set up, and
            // temporary changes are undone after that.
            SetLaneOpen(laneOpen);

            UndoTemporaryChanges();

            // Set only after every earlier step has completed without leaving the method.
            _initialized = true;
        }

        /// <summary>
        /// Loads the card type map and the EMV AID lists into fields, using empty-string defaults
        /// so that a failed read never yields null.
        /// </summary>
        private void LoadConfigSettings()
        {
            // CardTypeMap
            string binRules = ReadSetting("CardTypeMap", RbaConfig_CardTypeMap, "");
            // The trimmed map text, which may be empty, is passed to the RbaBinMap constructor.
            binRules = binRules.Trim();
            log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): Card type map: {0}", binRules);
            _binMap = new RbaBinMap(binRules);

            string e_online_pin = ReadSetting("EmvOnlinePinAsDebit", RbaConfig_EmvOnlinePinAsDebit, "");

            // An empty or missing value leaves rbacfg_online_pin_as_debit as it was; otherwise
            // only "1" sets it true.
            if (!String.IsNullOrEmpty(e_online_pin))
            {
                rbacfg_online_pin_as_debit = (e_online_pin == "1");
                log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): EMV Online PIN as Debit = {0}",
                    rbacfg_online_pin_as_debit);
            }

            rbacfg_debit_type_aids = ReadSetting("EmvDebitAidList", RbaConfig_EmvDebitAidList, "");
            log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): Debit-type AIDs = {0}", rbacfg_debit_type_aids);

            // EmvQuickChipAidList
            rbacfg_quickchip_aids = ReadSetting("EmvQuickChipAidList", RbaConfig_EmvQuickChipAidList, "");
            // Both an empty list and a single space count as "no AIDs", and storing null is what
            // turns QuickChip off.
            if (!string.IsNullOrEmpty(rbacfg_quickchip_aids) && (rbacfg_quickchip_aids != " "))
            {
                log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): QuickChip-allowed AIDs = {0}", rbacfg_quickchip_aids);
            }
            else
            {
                rbacfg_quickchip_aids = null;
                log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): No QuickChip-allowed AIDs.  Disabling QuickChip.");
            }
        }

        /// <summary>
        /// Sends "70." followed by each parameter's text, with FS between them and no trailing FS;
        /// with no parameters only "70." is sent.
        /// </summary>
        bool UpdateFormElements(params FormParameter[] newParameters)
        {
            StringBuilder sb = new StringBuilder("70.");
            for (int i = 0; i < newParameters.Length; ++i) {
                if (i > 0) {
                    sb.Append(FS);
                }

                sb.Append(newParameters[i]);
            }

            return SendMessage(sb.ToString());
        }

        /// <summary>
        /// Each of these four methods writes one display line, sending blank_line when the amount
        /// is null. The label plus the alignment width always total 20 characters: "Subtotal: "
        /// (10) + 10, "Discount: " (10) + 10, "Tax: " (5) + 15 and "Total Due: " (11) + 9.
        /// </summary>
        bool SetSubtotal(decimal? amt)
        {
            string line;

            if (amt.HasValue == false) {
                line = blank_line;
            } else {
                // The C format uses the current culture's currency symbol, and the width is a
                // minimum, so a longer amount makes the line longer than 20 characters.
                line = String.Format("Subtotal: {0,10:C}", amt);
            }

            return SetVariable(false, RbaVar_DisplayLine1, line);
        }

        bool SetDiscountAmount(decimal? amt)
        {
            string line;

            if (amt.HasValue == false) {
                line = blank_line;
            } else {
                line = String.Format("Discount: {0,10:C}", amt);
            }

            return SetVariable(false, RbaVar_DisplayLine2, line);
        }

        bool SetTaxAmount(decimal? amt)
        {
            string line;

            if (amt.HasValue == false) {
                line = blank_line;
            } else {
                line = String.Format("Tax: {0,15:C}", amt);
            }

            return SetVariable(false, RbaVar_DisplayLine3, line);
        }

        bool SetTotalDue(decimal? amt)
        {
            string line;

            if (amt.HasValue == false) {
                line = blank_line;
            } else {
                line = String.Format("Total Due: {0,9:C}", amt);
            }

            return SetVariable(false, RbaVar_DisplayLine4, line);
        }

        /// <summary>
        /// Adds the stored tender amount and any tip and cashback, then converts to cents; for
        /// example 10.00 plus a 1.50 tip gives 1150.
        /// </summary>
        int GetTenderAmountCents()
        {
            decimal total = tender_amt;
            if (tip_amt.HasValue) {
                total += tip_amt.Value;
            }

            if (cashback_amt.HasValue) {
                total += cashback_amt.Value;
            }

            // The cast to int truncates toward zero, so 12.345 becomes 1234.5 and then 1234 cents.
            total *= 100m;

            return (int)total;
        }

        /// <summary>
        /// Sends "13." followed by the cent count with no padding, for example "13.1150". It reads
        /// tender_amt, so SetTenderAmount must have run first, as SetTransactionAmounts arranges.
        /// </summary>
        bool SendTenderAmount()
        {
            int cents = GetTenderAmountCents();

            StringBuilder sb = new StringBuilder(128);
            sb.Append("13.");
            sb.Append(cents);

            return SendMessage(sb.ToString());
        }

        /// <summary>
        /// Sends "04." plus '1' when forced and '0' otherwise, then the payment type character; for
        /// example forced 'B' gives "04.1B".
        /// </summary>
        bool SetPaymentType(char paymentTypeChar, bool forced)
        {
            StringBuilder sb = new StringBuilder(128);
            sb.Append("04.")
                .Append(forced ? '1' : '0')
                .Append(paymentTypeChar);

            string response = SendMessageWaitReply(
                sb.ToString(),
                DefaultTimeout,
                delegate(string s)
                {
                    return s.StartsWith("04.", StringComparison.Ordinal);
                }
            );

            // Any reply starting with "04." counts as success; its content is not examined.
            return (response != null);
        }

        bool SetTenderAmount(decimal amt)
        {
            tender_amt = amt;
            return true;
        }

        /// <summary>
        /// Purchase and Unspecified send "14.01" unless the Suppress1401 compat flag is set, in
        /// which case nothing is sent and true is returned; Return sends "14.03".
        /// </summary>
        bool SetTransactionMode(PaymentMode mode)
        {
            switch (mode)
            {
                case PaymentMode.Unspecified:
                case PaymentMode.Purchase:
                    if ((_compatFlags & CompatFlags.Suppress1401) != 0)
                    {
                        return true;
                    }
                    else
                    {
                        return SendMessage("14.01");
                    }

                case PaymentMode.Return:
                    return SendMessage("14.03");

                // Any other mode is logged and reported as failure, which DoBeginPayment turns
                // into ThrowLastError.
                default:
                    log.LogMessage(MsrLogLevel.Error, "Asked to set transaction mode to unknown/unsupported value: " + mode);
                    return false;
            }
        }

        /// <summary>
        /// Resets the per-transaction data, sets _forceCardType to '9', creates the PaymentState
        /// that is returned, and runs the start-up steps straight away on the calling thread.
        /// </summary>
        public override PaymentState BeginPayment(PaymentOptions p)
        {
            if (p == null) {
                throw new ArgumentNullException("p");
            }

            _paymentOptions = p;

            ClearTransactionData();
            _forceCardType = '9';

            _paymentState = new PaymentState();
            // Start-up failures do not reach the caller: ExecuteDoBeginPayment catches them, so
            // the caller still gets the new PaymentState object.
            ExecuteDoBeginPayment(null);
            return _paymentState;
        }

        /// <summary>
        /// Runs DoBeginPayment with the stored options after undoing temporary changes, and turns
        /// any exception into AbortRead with the exception's message.
        /// </summary>
        void ExecuteDoBeginPayment(object unused)
        {
            try
            {
                UndoTemporaryChanges();
                DoBeginPayment(_paymentOptions);
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Error starting payment operation: {0}", ex);
                AbortRead(ex.Message);
            }
        }

        static bool Is3301Response(string x)
        {
            return x.StartsWith("33.01.", StringComparison.Ordinal);
        }

        static bool Is3309Response(string x)
        {
            return x.StartsWith("33.09.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Sends "33.01.0000" and reports true only when the reply's first FS field is exactly
        /// "33.01.0000" and the third character of the second field is 'I'. A missing reply, a
        /// missing field, a mismatch or a short second field all give false.
        /// </summary>
        bool QueryChipCardInserted()
        {
            string reply = SendMessageWaitReply("33.01.0000", DefaultTimeout, Is3301Response);

            if (reply == null) {
                return false;
            }

            string[] array = reply.Split(FS_array);

            if (array.Length < 2) {
                return false;
            }

            if (array[0] != "33.01.0000") {
                return false;
            }

            string status = array[1];

            if (status.Length < 3) {
                return false;
            }

            return (status[2] == 'I');
        }

        /// <summary>
        /// The step order matters: the inserted-card check comes first, then the display is
        /// cleared, the approved amount is blanked and the amounts are recorded, then reset and
        /// mode, then the amounts that must follow the mode, then the forced card type and the
        /// display lines.
        /// </summary>
        void DoBeginPayment(PaymentOptions p)
        {
            emvMode = false;

            if (_emvEnabled && !_fakeTransMode && QueryChipCardInserted())
            {
                // we want to detect when there is an already-inserted card, in
                // order to avoid a serious firmware bug:

                LogMessage(MsrLogLevel.Information, "Detected an already-inserted card, aborting " +
                    "transaction to avoid RBA bug");
                AbortRead("Remove card and try again");
                return;
            }

            // The return value of this reset is not checked.
            SoftReset(SoftResetType.ClearLineDisplay);

            // An empty value clears the approved-amount variable left over from a previous
            // transaction.
            if (!SetVariable(false, RbaVar_ApprovedAmount, ""))
            {
                ThrowLastError("SetVariable(RbaVar_ApprovedAmount)");
            }

            _paymentState.OriginalPaymentAmount = p.TenderAmount;
            _paymentState.PaymentMode = p.PaymentMode;

            // Emulated transaction mode starts a fake transaction; otherwise a hard reset with the
            // display cleared is required.
            if (_fakeTransMode)
            {
                StartFakeTransaction(true);
            }
            else
            {
                if (!HardReset(true))
                {
                    ThrowLastError("HardReset");
                }
            }

            if (!SetTransactionMode(p.PaymentMode))
            {
                ThrowLastError("SetTransactionMode");
            }

            // These must be done after SetTransactionMode:
            if (!SetTransactionAmounts(p))
            {
                ThrowLastError("SetTransactionAmounts");
            }

            // set the forced card type
            SetupForceCardType(p.ForceCardType);

            // Display lines
            string[] displayLines = p.DisplayLines;
            DisplayLines(displayLines);

            // set state
            SetStateBusy();
            // The state goes to busy only once every step has succeeded. The hard-reset action is
            // then set to user cancel until ProcessHostResponse changes it to complete.
            _hardResetAction = HardResetAction.TransactionEnd_UserCancel;
        }

        /// <summary>
        /// Stores the tender amount and then sends it. Both steps log their own failure and return
        /// false, leaving the error report to the caller.
        /// </summary>
        bool SetTransactionAmounts(PaymentOptions p)
        {
            if (p == null) {
                throw new ArgumentNullException("p");
            }

            if (!SetTenderAmount(p.TenderAmount))
            {
                log.LogMessage(MsrLogLevel.Error, "SetTenderAmount failed!");
                return false;
            }
            if (!SendTenderAmount())
            {
                log.LogMessage(MsrLogLevel.Error, "SendTenderAmount failed!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The online flag and the hard-reset action are set before the MAC check, so they change
        /// even when the response is rejected.
        /// </summary>
        public override HostResponseStatus ProcessHostResponse(HostResponseData r)
        {
            _wentOnline = true;
            _hardResetAction = HardResetAction.TransactionEnd_Complete;

            // New display lines replace the current ones after the line display is cleared.
            if (r.NewDisplayLines != null)
            {
                SoftReset(SoftResetType.ClearLineDisplay);
                DisplayLines(r.NewDisplayLines);
            }

            // Check host response MAC:
            if (_sessionKeyManager != null &&
                !_sessionKeyManager.VerifyTransactionResponseMac(r, _paymentState))
            {
                // A MAC mismatch returns Pending without completing or continuing the payment; the
                // check is skipped when there is no session key manager.
                return HostResponseStatus.Pending;
            }

            if (emvMode)
            {
                ContinueChipPayment(r);

                // Note that the complete event from CCP() will be raised sometime
                // in the future
                return HostResponseStatus.Pending;
            }
            else
            {
                PaymentComplete(r);
                return HostResponseStatus.Success;
            }
        }

        /// <summary>
        /// Builds the chip data to send back to the device from the host's data plus extra RBA
        /// tags, or ends a chip refund or hands off to the QuickChip path.
        /// </summary>
        void ContinueChipPayment(HostResponseData r)
        {
            if (r == null) {
                throw new ArgumentNullException("r");
            }

            // A chipped refund raises the complete event and leaves the transaction state without
            // sending chip data back.
            if (_paymentState.PaymentMode == PaymentMode.Return)
            {
                // Chipped refund
                RaisePaymentCompleteEvent();

                ExitTransactionState();

                return;
            }

            // Note: this trick will also cause the processed chip data to be omitted from the
            // normal transaction completion event data (unlike CancelSignaturePrompt, which
            // does leave the chip data in the event data).  This is normally the right thing
            // to do in cases where the host says it doesn't want a signature.
            if (_sigcapEnabled && r.SuppressSignaturePrompt)
            {
                LogMessage(MsrLogLevel.Verbose, "Will cancel signature prompt");
                _cancelSignaturePrompt = true;
            }

            // A null ChipData is treated as empty; copying it into a new list means the tags added
            // below leave r.ChipData itself unchanged.
            ChipData cd = r.ChipData ?? new ChipData();

            List<ChipDataElement> cdl = new List<ChipDataElement>(cd);

            // For offline decisions the host-response tag is added with '0'. A null or exactly
            // "ACCEPT" decision also adds the special-case tag with "00"; an online reply with
            // reason code "201" adds the same tag with "01".
            if (r.Offline)
            {
                byte[] tvrData = {
                                     (byte)'0'
                                 };

                cdl.Add(new ChipDataElement(RbaChipDataParser.ChipTag_Rba_HostResponseAvailable, tvrData));

                // local approvals are still approvals, so we need this one
                // too
                if ((r.Decision == null) || (r.Decision == "ACCEPT"))
                {
                    byte[] tsiData = {
                                         (byte)'0', (byte)'0'
                                     };

                    cdl.Add(new ChipDataElement(RbaChipDataParser.ChipTag_Rba_SpecialCaseAuth, tsiData));
                }
            }
            else if (r.ReasonCode == "201")
            {
                byte[] tsiData = {
                                     (byte)'0', (byte)'1'
                                 };
                cdl.Add(new ChipDataElement(RbaChipDataParser.ChipTag_Rba_SpecialCaseAuth, tsiData));
            }

            // check if we did QuickChip:
            if (_paymentState.QuickChipProcessing)
            {
                // The QuickChip path ends here and builds its own event, so the tags added above
                // are not sent.
                ContinueQuickChipPayment(r);
                return;
            }

            // The reply is "33.04.0000", then FS, then the formatted chip data list.
            StringBuilder sb = new StringBuilder();
            sb.Append("33.04.0000")
                .Append(FS)
                .Append(RbaChipDataFormatter.FormatChipData(cdl));
            if (SendMessage(sb.ToString()) == false)
            {
                ThrowLastError("SendMessage(33.04)");
            }
        }

        /// <summary>
        /// Finishes a QuickChip payment with one one-way event carrying the stored QuickChip chip
        /// data, either as a cancel or as a complete.
        /// </summary>
        void ContinueQuickChipPayment(HostResponseData r)
        {
            // Anything other than an exact "ACCEPT", including a null decision, is treated as a
            // decline.
            bool cancel = (r.Decision != "ACCEPT");

            bool need_css = false;
            MsrOperationEventFields evf = new MsrOperationEventFields();
            evf.NotificationType = MsrEventNotificationType.OneWay;
            evf.ChipData = _quickchipChipData;
            evf.ChipMode = true;

            // sigcap support
            if (_sigcapEnabled &&
                !cancel &&
                !r.SuppressSignaturePrompt &&
                !_cancelSignaturePrompt)
            {
                // The CVM result is checked only when signature capture is available, the payment
                // is accepted and no earlier step asked to skip the signature.
                byte[] cvmResult = _quickchipChipData.GetRawValue(MsrLib.ChipTags.CardholderVerificationMethodCVMResults);

                if (cvmResult != null &&
                    cvmResult.Length > 0)
                {
                    // The low six bits select the method; for example a first byte of 0x5E masks
                    // to 0x1E, one of the three values that wait for a signature.
                    byte cvm = (byte)(cvmResult[0] & 0x3F);	// mask off the two high bits

                    switch (cvm)
                    {
                        case 0x03:
                        case 0x05:
                        case 0x1E:
                            LogMessage(MsrLogLevel.Information, "CVM indicates signature required, waiting for signature for QuickChip...");
                            need_css = true;
                            break;
                    }
                }
            }

            // Set before the event is raised, whichever branch follows.
            _cardRemovalAction = CardRemovalAction.EndTransaction;
            // A decline hard-resets and reports ChipDeclined. When a signature is needed, the
            // prompt is shown without a reset; otherwise the device is hard-reset and completion
            // is reported.
            if (cancel)
            {
                SoftReset(SoftResetType.Hard);
                MsrEventUtil.FillPaymentCancelEventFields(logShim, _paymentState, evf, PaymentCancelReason.ChipDeclined);
            }
            else if (need_css)
            {
                DisplaySignaturePrompt();

                MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, evf);
            }
            else
            {
                SoftReset(SoftResetType.Hard);
                MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, evf);
            }

            // The event goes out only after its fields are filled and the device reset or prompt
            // has been started.
            OnOperationEvent(evf);
        }

        void DisplayLines(string[] lines)
        {
            DoDisplayLines(0, lines);
        }

        /// <summary>
        /// Writes lines[i] to the display variable at RbaVar_DisplayLineMap[lineOffset + i] and
        /// stops at the end of either array. For example, with offset 0, a six-line array and a
        /// four-entry map, only the first four lines are written.
        /// </summary>
        void DoDisplayLines(int lineOffset, string[] lines)
        {
            if (lines != null)
            {
                if (lines.Length > 0)
                {
                    for (int i = 0, j = lineOffset; (i < lines.Length) && (j < RbaVar_DisplayLineMap.Length); ++i, ++j)
                    {
                        // Null entries are skipped, so the line already on the display stays as it
                        // is.
                        if (lines[i] != null)
                        {
                            if (!SetVariable(false, RbaVar_DisplayLineMap[j], lines[i]))
                            {
                                // A failed line write is only logged; the remaining lines are
                                // still written.
                                log.LogMessage(MsrLogLevel.Warning, "SetVariable() for line {0} failed!", j);
                            }
                        }
                    }
                }
            }
        }

        public override void RequestRead(CardReadOptions options)
        {
            RequestReadImpl(options);
        }

        /// <summary>
        /// A null options object is replaced by NullCardReadOptions, and an empty prompt by "3".
        /// </summary>
        void RequestReadImpl(CardReadOptions options)
        {
            if (options == null) {
                options = NullCardReadOptions;
            }

            string prompt = options.Prompt;
            if (String.IsNullOrEmpty(prompt))
            {
                prompt = "3";
            }

            // With prompt "3", no form name and contactless off, the request is "87.3" FS FS FS
            // "M"; the timeout field is always left empty.
            StringBuilder sb = new StringBuilder("87.");
            sb.Append(prompt);
            sb.Append(FS);

            if (!String.IsNullOrEmpty(options.FormName))
            {
                sb.Append(options.FormName);
            }

            sb.Append(FS);		// formname
            sb.Append(FS);		// timeout

            // "MC" is used only when the saved contactless mode is exactly "1".
            if (_clessMode == "1")
            {
                sb.Append("MC");	// MC = contactless mode as well as chip and swipe
            }
            else
            {
                sb.Append("M");		// M = chip and swipe
            }

            // The current device action is stopped before the read request goes out; if it cannot
            // be stopped, nothing is sent.
            if (!SoftReset(SoftResetType.StopAction))
            {
                ThrowLastError("SoftReset(SoftResetType.StopAction)");
            }

            string text = sb.ToString();

            if (SendMessage(text) == false)
            {
                ThrowLastError("SendMessage(" + text + ")");
            }

            // The display is cleared and rewritten only when the options carry display lines, and
            // only after the read request has been sent.
            if (options.DisplayLines != null)
            {
                SoftReset(SoftResetType.ClearLineDisplay);
                DisplayLines(options.DisplayLines);
            }
        }

        /// <summary>
        /// Returns to idle while honouring on-demand mode, so in that mode only the idle state
        /// changes. A failure is reported under the EnterAdvertisingMode name.
        /// </summary>
        public override void CancelRequestRead()
        {
            if (GotoIdleState() == false)
            {
                ThrowLastError("EnterAdvertisingMode");
            }
        }

        #endregion // "MsrLib" implementation
    }
}
