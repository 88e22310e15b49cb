/*
 * Supplies host-specific request and response handling for payment operations, keeping three lane
 * settings in LocalStorageHelper: the RRNO sequence counter, the PNS id and the key index. The
 * constructor loads them, defaulting the counter to 1, and builds an 8-character RRNO prefix from
 * a device serial number. Before key exchange and authorization it attaches comma-separated
 * control data strings. After responses, the nested ChaseControlData parser extracts the key
 * index, PNS id and new-keys flag, which are stored back. In InteracMode each authorization
 * response advances and persists the counter, and the sequence number string is prefix plus the
 * counter as four digits.
 */
using System;
using System.Collections.Generic;
using MsrLib.Logging;
using System.Globalization;

namespace MsrLib
{
    class ObtaZaCanadaHostSupport : HostSupportInternal
    {
        public ObtaZaCanadaHostSupport(MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties props)
            : base(kernel, logger)
        {
            if (lsh == null)
                throw new ArgumentNullException("lsh");
            this._lsh = lsh;  

            Boolean loaded_seqnum = false;

            // This serial is embedded in the control data of both key and transaction requests.
            this._deviceSerial = props.AppSerialNumber2;

            // Only these three keys are requested; any other key in the result falls through the
            // switch unused.
            KeyValuePair<String, String>[] settings = _lsh.GetLaneConfigSettings (ConfigKey_rrno, ConfigKey_pnsid, ConfigKey_keyIndex);
            foreach (KeyValuePair<String, String> kvp in settings)
            {
                switch (kvp.Key)
                {
                    case ConfigKey_rrno:
                        loaded_seqnum = LoadRrno (kvp.Value);
                        break;
                    case ConfigKey_pnsid:
                        _pnsid = kvp.Value;
                        break;
                    case ConfigKey_keyIndex:
                        _keyIndex = kvp.Value;
                        break;
                }
            }
            // Reached when no rrno setting exists or it was rejected, e.g. a stored "0" or "10000"
            // lies outside 1..9999, so counting restarts at 1.
            if (!loaded_seqnum)
                LoadRrno ("1");

            _rrno_prefix = GetRrnoPrefix (props);

            this._macCalculator = new ObtaZaMacCalculator (this);
        }

        /// <summary>
        /// Tries AppSerialNumber, then AppSerialNumber2, then UsbSerialNumber, and takes the last
        /// six characters of the first one whose tail parses as an integer. For example
        /// "SN00123456" gives "123456" and the prefix "99123456"; if none qualifies the prefix is
        /// "99000000".
        /// </summary>
        private String GetRrnoPrefix (MsrDeviceProperties props)
        {
            String[] serial_numbers = new String[] { props.AppSerialNumber, props.AppSerialNumber2, props.UsbSerialNumber };
            foreach (String serial_number in serial_numbers)
            {
                if (serial_number != null && serial_number.Length >= 6)
                {
                    String tmp = serial_number;
                    tmp = tmp.Substring (tmp.Length - 6, 6);
                    Int32 val;
                    if (Int32.TryParse (tmp, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                        return "99" + tmp;
                }
            }
            return "99000000";
        }

        /// <summary>
        /// Returns true if this worked.
        /// </summary>
        private Boolean LoadRrno (String seqnum_str)
        {
            try
            {
                // NumberStyles.None accepts digits only, so a sign, whitespace or a value too
                // large for Int32 throws, is logged as a warning, and the method returns false.
                Int32 seqnum = Int32.Parse (seqnum_str, NumberStyles.None, CultureInfo.InvariantCulture);
                if (seqnum >= 1 && seqnum <= MAX_RRNO_SEED)
                {
                    SetInteracSeqNum (seqnum);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Warning, "Error fetching RRNO sequence number from local storage: {0}", ex);
            }

            return false;
        }

        #region Communication
        public override void BeforeKeyExchange(MsrLib.PaymentState state, MsrOperationEventFields f)
        {
            base.BeforeKeyExchange(state, f);

            // The key request carries an empty key-index field: "CPCH:KQ,," followed by the
            // serial.
            f.HostControlData = ChaseControlData.CreateKeyReqControlData (_deviceSerial);
        }

        /// <summary>
        /// The control data is set before the base call runs, and only in InteracMode, using the
        /// key index from the last key load or from storage.
        /// </summary>
        public override void BeforeAuthorize(MsrLib.PaymentState state, MsrOperationEventFields f)
        {
            // The  seqnum has already been calculated.
            if (state.InteracMode)
                f.HostControlData = ChaseControlData.CreateTransReqControlData (_keyIndex, _deviceSerial);
            base.BeforeAuthorize(state, f);
        }
        
        private void IncrementRrnoSeed ()
        {
            // Wraps from 9999 back to 1, so the counter never reaches 0 and always fits the
            // four-digit format.
            if (++ _trans_seqnum > MAX_RRNO_SEED)
                _trans_seqnum = 1;

            if (WillLog (MsrLogLevel.Debug3))
                LogMessage (MsrLogLevel.Debug3, "RRNO sequence number incremented; new sequence number is {0} ({1})", InteracSeqNum, InteracSequenceNumber);
        }

		public override HostSupportAction AfterBadAuthResponse(PaymentState state, HostResponseData result)
		{
			return DoAfterAuthorize (state, result, true);
		}

		public override HostSupportAction AfterAuthorize(PaymentState state, HostResponseData result)
		{
			return DoAfterAuthorize (state, result, false);
		}

		/// <summary>
		/// Good and bad authorization responses take the same path here.
		/// </summary>
		private HostSupportAction DoAfterAuthorize(PaymentState state, HostResponseData result, Boolean macFail)
		{
            if (state.InteracMode)
            {
                // A null or empty HostControlData parses to defaults, so NewKeysNeeded is false
                // and no key request follows.
                ChaseControlData ccd = ChaseControlData.Parse(result.HostControlData);

                // We  have a new transinfo coming up, increment the counter regardless
                IncrementRrnoSeed();
                // The counter is incremented and persisted before the new-keys check, so it
                // advances even when RequestKeys is returned. It is stored as plain decimal so
                // LoadRrno can read it back under NumberStyles.None.
                _lsh.StoreLaneConfigSetting (ConfigKey_rrno, InteracSeqNum.ToString ());

                if (ccd.NewKeysNeeded)
                    return HostSupportAction.RequestKeys;
            }

            return HostSupportAction.None;
        }
		#endregion

        #region Loading Keys

        public override void AfterKeyLoad(MsrLib.PaymentState state, HostResponseData hrd, bool isKeyExchange)
        {
            // Both key paths need control data, so a response without it is rejected before the
            // current keys are recorded.
            if (hrd.HostControlData == null)
                throw new InvalidOperationException ("Missing HCD");
            // These copies are what AreKeysChanged compares later responses against.
            _current_tak = state.MacKey;
            _current_tpk = state.PinKey;

            if (isKeyExchange)
            {
                // Either we passed BeforeAuthorize with keys, or we waited for a response.
                AfterKeyExchange(state, hrd);
                return;
            }

            AfterTransKeyLoad (state, hrd);
        }

        private void AfterKeyExchange(MsrLib.PaymentState state, HostResponseData hrd)
        {
            // A key response must carry both the PNS id and the key index; they are stored in one
            // call so storage always holds a matching pair.
            ChaseControlData ccd = ChaseControlData.Parse(hrd.HostControlData);
            if (ccd.PnsMidTid == null)
                throw new InvalidOperationException("Missing PNS ID in HCD");
            if (ccd.KeyIndex == null)
                throw new InvalidOperationException("Missing Key Index in HCD");

            _pnsid = ccd.PnsMidTid;
            _keyIndex = ccd.KeyIndex;

            _lsh.StoreLaneConfigSettings (new KeyValuePair <String, String> (ConfigKey_pnsid, _pnsid), new KeyValuePair<String, String> (ConfigKey_keyIndex, _keyIndex));
        }

        private void AfterTransKeyLoad(MsrLib.PaymentState state, HostResponseData hrd)
        {
            ChaseControlData ccd = ChaseControlData.Parse(hrd.HostControlData);
            if (ccd.KeyIndex == null)
                throw new InvalidOperationException("Missing Key Index in HCD");
            // A transaction key load updates only the key index; the PNS id from the last key
            // exchange stays.
            _keyIndex = ccd.KeyIndex;
            _lsh.StoreLaneConfigSetting (ConfigKey_keyIndex, _keyIndex);
        }

        #endregion

        public override String InteracSequenceNumber
        {
            // Prefix plus counter padded to four digits, e.g. "99123456" and 42 give
            // "991234560042".
            get { return this._rrno_prefix + this._trans_seqnum.ToString (TransCounterFormatString, CultureInfo.InvariantCulture); }
        }

        public Int32 InteracSeqNum
        {
            get { return this._trans_seqnum; }
            set { SetInteracSeqNum (value); }
        }

        private void SetInteracSeqNum (Int32 value)
        {
            // No range check here; the 1..9999 bound is applied by LoadRrno and IncrementRrnoSeed.
            this._trans_seqnum = value;

            if (WillLog (MsrLogLevel.Debug3))
                LogMessage (MsrLogLevel.Debug3, "Interac sequence number adjusted; new sequence number is {0} ({1})", InteracSeqNum, InteracSequenceNumber);
        }

        /// <summary>
        /// A follow-up is needed only when issuer script results exist and the operation is not in
        /// InteracMode.
        /// </summary>
        public override Boolean IsFollowupRequired(PaymentState state, MsrOperationEventFields f)
        {
            if (f.IssuerScriptResults == null)
                return false;

            if (state.InteracMode)
                return false;

            return true;
        }

        public override Object Ioctl(Int32 code, Object arg)
        {
            // Both pairs of codes return the same formatted sequence number; every other code goes
            // to the base class.
            switch (code)
            {
                case 131077:
                case 147460:
                    return InteracSequenceNumber;

                case 131078:
                case 163844:
                    return InteracSequenceNumber;

                default:
                    return base.Ioctl(code, arg);
            }
        }
        public override String GetMacTerminalId()
        {
            // The stored PNS id serves as the MAC terminal id; it stays null until it is loaded
            // from storage or set by a key exchange.
            return _pnsid;
        }

        public override Boolean AreKeysChanged(PaymentState state, HostResponseData result)
        {
            // C# string != compares values. A null key in the response means none was sent, which
            // does not count as a change.
            if (result.PinKey != null && result.PinKey != _current_tpk)
                return true;

            if (result.MacKey != null && result.MacKey != _current_tak)
                return true;

            return false;
        }

		/// <summary>
		/// Parses and builds comma-separated control data whose first field is a tag; the constants
		/// give field positions for each message kind.
		/// </summary>
		public class ChaseControlData
		{
			const Int32	KP_Field_KeyIndex = 1;
			const Int32	KP_Field_PnsMidTid = 2;

			const Int32 TQ_Field_KeyIndex = 1;
			const Int32 TQ_Field_DeviceSerialNumber = 2;

			const Int32 TP_Field_KeyIndex = 1;
			const Int32 TP_Field_HostTransRefNum = 2;
			const Int32 TP_Field_TraceNumber = 3;
			const Int32 TP_Field_NewKeysNeeded = 4;

			public String PnsMidTid;
			public String KeyIndex;
			public String HostTransRefNum = "";
			public String TraceNumber = "00000000";
			public Boolean NewKeysNeeded = false;

			static readonly Char[] comma_array = new Char[]{ ',' };

			/// <summary>
			/// Missing or empty fields keep the default, e.g. "CPCH:TP,05,,123" sets KeyIndex "05",
			/// leaves HostTransRefNum as "" and sets TraceNumber "123".
			/// </summary>
			static private void GetField (String[] bits, Int32 index, ref String field)
			{
				if (bits.Length > index && bits[index].Length > 0)
					field = bits [index];
			}

			static public ChaseControlData Parse (String s)
			{
				ChaseControlData ccd = new ChaseControlData ();
				if (String.IsNullOrEmpty (s))
					return ccd;		// fast path.

				String[] bits = s.Split (comma_array);
				// Split always returns at least one element, so bits[0] exists; an unrecognised
				// tag returns the defaults.
				switch (bits [0])
				{
				    case "CPCH:KP":		// Key Response
					    GetField (bits, KP_Field_KeyIndex, ref ccd.KeyIndex);
                        GetField (bits, KP_Field_PnsMidTid, ref ccd.PnsMidTid);
					    break;

				    case "CPCH:TP":		// Transaction Response
					    GetField (bits, TP_Field_KeyIndex, ref ccd.KeyIndex);
					    GetField (bits, TP_Field_HostTransRefNum, ref ccd.HostTransRefNum);
					    GetField (bits, TP_Field_TraceNumber, ref ccd.TraceNumber);

					    // Only the exact text "1" sets the flag; any other value or an absent
					    // field leaves it false.
					    if (bits.Length > TP_Field_NewKeysNeeded && bits [TP_Field_NewKeysNeeded] == "1")
						    ccd.NewKeysNeeded = true;
					    break;
				}

				return ccd;
			}

			static public String CreateKeyReqControlData (String deviceSerialNumber)
			{
				return "CPCH:KQ,," + deviceSerialNumber;
			}

			/// <summary>
			/// E.g. key index "05" and serial "A1" give "CPCH:TQ,05,A1".
			/// </summary>
			static public String CreateTransReqControlData (String keyIndex, String deviceSerialNumber)
			{
				return "CPCH:TQ," + keyIndex + "," + deviceSerialNumber;
			}
		}

        private readonly LocalStorageHelper _lsh;

        /// <summary>
        /// trans_seqnum (rrno) - value between 1 and 9999 for rrno field.
        /// </summary>
        private Int32 _trans_seqnum;

        /// <summary>
        /// rrno_prefix, used while constructing rrno.
        /// </summary>
        private String _rrno_prefix;

        private String _pnsid;
        private String _keyIndex;
        private String _deviceSerial;

        private readonly MacCalculator _macCalculator;

        public override MacCalculator MacCalculator
        {
            get
            {
                return _macCalculator;
            }
        }

        private String _current_tpk;
        private String _current_tak;


        /// <summary>
        /// Pads the counter with leading zeros to four digits, e.g. 7 becomes "0007".
        /// </summary>
        private const String TransCounterFormatString = "D4";

        private const String ConfigKey_rrno = "rrno";
        private const String ConfigKey_pnsid = "pnsid";
        private const String ConfigKey_keyIndex = "keyidx";

        private const int MAX_RRNO_SEED = 9999;
    }
}
