/*
 * Host-specific hooks for Interac transactions that keep a sequence number between 1 and 999,
 * persisted in lane configuration storage. The constructor loads the stored value. After each
 * Interac authorization, DoAfterAuthorize parses the host control data: a normal bank response
 * increments and stores the number, 899 replaces it with the host's value and asks for a retry,
 * and 898 asks for a key request and sets _noKexIncrement, which AfterKeyLoad later clears.
 * BeforeAuthorize tags repeated Visa fallback transactions, and Ioctl lets callers read or set the
 * number.
 */
using System;
using System.Globalization;
using MsrLib.Logging;

namespace MsrLib
{
	#region class GlobalNorthHostSupport
	internal class GlobalNorthHostSupport : HostSupportInternal
	{
		#region Interac sequence numbers

		public override string InteracSequenceNumber
		{
			// Pads the number to three digits inside fixed text; for example, 42 becomes
			// 0010010420.
			get { return String.Format (CultureInfo.InvariantCulture, "001001{0:000}0", InteracSeqNum); }
		}
		private static readonly string ConfigKey_interacSequenceNumber = "interacSequenceNumber";

		public uint InteracSeqNum
		{
			get { return this.__interacSequenceNumber; }
			set { SetInteracSeqNum (value); }
		}
		private uint __interacSequenceNumber = 0U;

		private void SetInteracSeqNum (uint value)
		{
			this.__interacSequenceNumber = value;
			if (this.WillLog (MsrLogLevel.Debug3))
				this.LogMessage (MsrLogLevel.Debug3, "Interac sequence number adjusted; new sequence number is {0} ({1})",
						InteracSeqNum, InteracSequenceNumber);
		}

		/// <summary>
		/// A missing, unparsable, zero or above-999 value falls back to 1, so the loaded number is
		/// always in 1..999.
		/// </summary>
		private uint LoadInteracSequenceNumber ()
		{
			try {
				string s = _lsh.GetLaneConfigSetting (ConfigKey_interacSequenceNumber);
				if (s == null)
					return 1;
				// If anything goes wrong here, we'll fall into the catch
				uint n = UInt32.Parse (s);
				if (n == 0 || n > 999)
					n = 1;
				return n;
			} catch (Exception e) {
				LogMessage (MsrLogLevel.Warning, "Error fetching interac sequence number from local storage: {0}", e);
				return 1;
			}
		}

		private void IncrementInteracSequenceNumber ()
		{
			// Wraps from 999 back to 1, never to 0.
			if (++this.__interacSequenceNumber > 999U)
				this.__interacSequenceNumber = 1U;
			if (this.WillLog (MsrLogLevel.Debug3))
				this.LogMessage (MsrLogLevel.Debug3, "Interace sequence number incremented; new sequence number is {0} ({1})",
						InteracSeqNum, InteracSequenceNumber);
		}
		#endregion

		#region Global State Machine

		public override HostSupportAction AfterBadAuthResponse (PaymentState state, HostResponseData result)
		{
			return DoAfterAuthorize (state, result, true);
		}

		public override HostSupportAction AfterAuthorize (PaymentState state, HostResponseData result)
		{
			return DoAfterAuthorize (state, result, false);
		}

		private HostSupportAction DoAfterAuthorize (PaymentState state, HostResponseData result, bool macFail)
		{
			HostSupportAction retry = HostSupportAction.None;

			// Outside Interac mode nothing is done and None is returned.
			if (state.InteracMode) {
				if (result.Offline)
					// Nothing to do issuer has not been consulted
					return HostSupportAction.None;

				var glob = GlobalControlData.Parse (result.HostControlData);
				// The 898 check comes before the MAC-failure exit, so it applies to both bad-MAC
				// and normal responses.
				if (glob.BankResponseCode == "898") {
					Got898Response ();
					retry = HostSupportAction.RequestKeys;
					return retry;
				}

				_noKexIncrement = false;

				if (macFail)
					// We don't attempt an on-line advice on a failed MAC, so we're done.
					return HostSupportAction.None;

				// Nothing to do if no response code.
				if (String.IsNullOrEmpty (glob.BankResponseCode))
					return HostSupportAction.None;

				bool reload = false;

				if (glob.BankResponseCode == "899") {
					string nsn = glob.NewSequenceNumber;
					SetNewSequenceNumber (nsn);
					reload = true;
				} else {
					// Normal case; increment our sequence number.
					IncrementInteracSequenceNumber ();
				}
				// Stored on both the 899 path and the normal path, so a restart resumes from the
				// same number.
				_lsh.StoreLaneConfigSetting (ConfigKey_interacSequenceNumber, InteracSeqNum.ToString ());
				if (!reload)
					// No need to reload the bag
					return HostSupportAction.None;
				retry = HostSupportAction.RetryTransaction;
			}
			return retry;
		}

		public class GlobalControlData
		{
			private static readonly char[] comma_array = new char[] { ',' };

			public string BankResponseCode = "";
			public string NewSequenceNumber = "";

			public static GlobalControlData Parse (string s)
			{
				var gcd = new GlobalControlData ();
				if (String.IsNullOrEmpty (s))
					return gcd;
				// For example, "GPEH,899,0010010420" gives response code 899 and new sequence
				// number 0010010420; any other first field leaves both empty.
				var x = s.Split (comma_array);
				switch (x[0]) {
				case "GPEH":
					if (x.Length >= 2)
						gcd.BankResponseCode = x[1];
					if (x.Length >= 3)
						gcd.NewSequenceNumber = x[2];
					break;
				}
				return gcd;
			}
		}

		private void SetNewSequenceNumber (string nsn)
		{
			// Takes the three characters before the last one, mirroring InteracSequenceNumber's
			// layout: 0010010420 gives "042", which parses to 42. Substring throws on strings
			// shorter than four characters, and Parse throws on non-digits.
			uint sn = UInt32.Parse (nsn.Substring (nsn.Length - 4, 3));
			SetInteracSeqNum (sn);
		}

		// If the transaction was 898, then on-line decryption will not succeed!
		private void Got898Response ()
		{
			LogMessage (MsrLogLevel.Debug3, "Got 898 response, setting noKexIncrement");
			this._noKexIncrement = true;
		}

		public override void AfterKeyLoad (PaymentState state, HostResponseData hrd, bool isKeyExchange)
		{
			if (_noKexIncrement) {
				LogMessage (MsrLogLevel.Debug3, "Not incrementing sequence number after key exchange because the last trans was 898");
				_noKexIncrement = false;
			}
		}

		public override MacCalculator MacCalculator
		{
			get { return _macCalculator; }
		}

		public override void BeforeKeyExchange (PaymentState state, MsrLib.MsrOperationEventFields f)
		{
			f.TerminalId = state.TerminalId;
			base.BeforeKeyExchange (state, f);
		}

		public override void BeforeAuthorize (PaymentState state, MsrLib.MsrOperationEventFields f)
		{
			f.TerminalId = state.TerminalId;
			CardTypeFlags ctf = state.CardTypeFlags;
			// For Visa-fallback cards, a chip read clears the streak; a non-chip fallback sends 1
			// on the first such transaction and 2 on each following one until a chip read resets
			// it.
			if ((ctf & CardTypeFlags.VisaFallbackMagic) != 0) {
				if (f.ChipMode)
					_lastVisaChipWasFallback = false;
				else if (f.FallbackReason != FallbackMode.NoFallback) {
					f.HostControlData = (this._lastVisaChipWasFallback ? "2" : "1");
					this._lastVisaChipWasFallback = true;
				}
			}
			base.BeforeAuthorize (state, f);
		}

		private bool _noKexIncrement;
		private bool _lastVisaChipWasFallback;

		public override bool IsFollowupRequired (PaymentState state, MsrLib.MsrOperationEventFields f)
		{
			var scriptResults = f.IssuerScriptResults;
			if (scriptResults != null) {
				// A follow-up is wanted only when issuer script results exist and the transaction
				// is not Interac.
				return !state.InteracMode;
			}
			return false;
		}
		#endregion

		public override object Ioctl (int code, object arg)
		{
			// Two codes return the formatted number; two others first set it from a string
			// argument, then return the formatted result; any other code goes to the base class.
			switch (code) {
			case 131077:
			case 147460:
				return InteracSequenceNumber;
			case 131078:
			case 163844:
				// arg should be a sequence number string
				SetNewSequenceNumber ((string)arg);
				return InteracSequenceNumber;
			default:
				return base.Ioctl (code, arg);
			}
		}

		public GlobalNorthHostSupport (MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh)
			: base (kernel, logger)
		{
			if (lsh == null)
				throw new ArgumentNullException ("lsh");
			this._lsh = lsh;
			// The number is read from storage during construction, so _lsh must be assigned first.
			SetInteracSeqNum (this.LoadInteracSequenceNumber ());
			_macCalculator = new QuariRaEmvMacCalculator ();
		}

		private readonly LocalStorageHelper _lsh;
		private readonly MacCalculator _macCalculator;
	}
	#endregion
}
// vim:sw=4:ts=4
