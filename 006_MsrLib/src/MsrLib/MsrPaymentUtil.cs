/*
 * Pulls the cardholder name and PAN out of magnetic track text and builds masked PANs. Each static
 * helper comes in two forms, one for plain strings and one for SecretString, with the same logic.
 * The instance GetMaskedPan picks its source in order: the payment state's clear PAN, its
 * already-masked PAN, the event's track 2, then its masked track 2. When no operation or state is
 * given, one shared default PaymentState is used instead.
 */
using System;
using System.Text;

namespace MsrLib {
	public class MsrPaymentUtil {
		private static readonly PaymentState _dummyState = new PaymentState();

		private readonly PaymentState _state;
		private readonly MsrOperationEventArgs _event;

		public MsrPaymentUtil(IMsrPaymentOperation operation, MsrOperationEventArgs e) : this(e, GetPaymentState(operation)) {
		}

		public MsrPaymentUtil(MsrOperationEventArgs e) : this(e, null) {
		}

		public MsrPaymentUtil(MsrOperationEventArgs e, PaymentState paymentState) {
			this._event = e;
			this._state = paymentState ?? _dummyState;
		}

		private static PaymentState GetPaymentState(IMsrPaymentOperation op) {
			return (op == null) ? null : op.PaymentState;
		}

		private PaymentState State {
			get {
				return _state;
			}
		}

		/// <summary>
		/// Returns the masked-PAN consisting of the first 6 and last 4 digits of the card.
		/// </summary>
		/// <returns></returns>
		public string GetMaskedPan64() {
			// Example: the 16-digit PAN 4111111111111111 becomes 411111XXXXXX1111, with six kept,
			// six masked and four kept.
			return GetMaskedPan('X', 6, 4);
		}

		/// <summary>
		/// Returns the masked-PAN consisting of X's replacing all but the last 4 digits of the card.
		/// </summary>
		/// <returns></returns>
		public string GetMaskedPanLast4() {
			// Example: a 16-digit PAN gives twelve X's followed by its last four digits.
			return GetMaskedPan('X', 0, 4);
		}

		public static string ExtractNameFromTrack1(SecretString track1) {
			int sep;
			// Same field rule as the string overload below, applied to the SecretString without
			// making a native copy first.
			int sep1 = track1.IndexOf('^');
			if (sep1 < 0) {
				return null;
			}
			sep = sep1 + 1;
			int sep2 = track1.IndexOf('^', sep);
			if (sep2 < 0) {
				return null;
			}
			return track1.Substring(sep, sep2 - sep);
		}

		public static string ExtractNameFromTrack1(string track1) {
			// Find first two field separators.  Name is between the two.  
			int sep;
			// Example: "%B4111^DOE/JOHN^..." gives "DOE/JOHN"; if either '^' is missing the result
			// is null, not an empty name.
			int sep1 = track1.IndexOf('^');
			if (sep1 < 0) {
				return null;
			}
			sep = sep1 + 1;
			int sep2 = track1.IndexOf('^', sep);
			if (sep2 < 0) {
				return null;
			}
			return track1.Substring(sep, sep2 - sep);
		}

		public static SecretString ExtractPanFromTrack2(SecretString track2, bool nullIfUnavailable) {
			int barMigrate;
			// The PAN ends at the '=' separator; without one, nullIfUnavailable decides between
			// returning null and throwing.
			int epos1 = track2.IndexOf('=');
			if (epos1 < 0) {
				if (nullIfUnavailable) {
					return null;
				}
				throw new InvalidOperationException("No '=' found in track2");
			}

			int spos = 0;
			barMigrate = epos1;
			// A leading ';' start sentinel is skipped, and the length drops by one so the slice
			// still ends just before '='. Example: ";4111=..." gives start 1, length 4, "4111".
			if (track2[spos] == ';') {
				++spos;
				--barMigrate;
			}

			return track2.Subarray(spos, barMigrate);
		}

		public static string ExtractPanFromTrack2(string track2) {
			int epos2;
			int epos1 = track2.IndexOf('=');
			if (epos1 < 0) {
				throw new InvalidOperationException("No '=' found in track2");
			} else {
				int spos = 0;
				epos2 = epos1;
				// Substring takes a length, so epos2 is the '=' index minus the one skipped
				// sentinel character.
				if (track2[spos] == ';') {
					++spos;
					--epos2;
				}
				return track2.Substring(spos, epos2);
			}
		}

		public static string GetMaskedPan(SecretString pan, char maskChar, int prelen, int postlen) {
			// A PAN shorter than the kept prefix plus suffix comes back unmasked and in full.
			if (pan.Length < prelen + postlen) {
				return pan.ToNativeString();
			}
			StringBuilder sb = new StringBuilder(pan.Length);
			if (prelen > 0) {
				sb.Append(pan.Substring(0, prelen));
			}
			// The mask count is whatever lies between prefix and suffix; length 16 with prelen 6
			// and postlen 4 gives 6 mask characters.
			sb.Append(maskChar, pan.Length - (prelen + postlen));
			if (postlen > 0) {
				sb.Append(pan.Substring(pan.Length - postlen, postlen));
			}
			return sb.ToString();
		}

		public static string GetMaskedPan(string mpan, char maskChar, int prelen, int postlen) {
			// Input too short to mask is returned exactly as given.
			if (mpan.Length < prelen + postlen) {
				return mpan;
			}
			var sb = new StringBuilder(mpan.Length);
			if (prelen > 0) {
				sb.Append(mpan.Substring(0, prelen));
			}
			sb.Append(maskChar, mpan.Length - (prelen + postlen));
			if (postlen > 0) {
				sb.Append(mpan.Substring(mpan.Length - postlen, postlen));
			}
			return sb.ToString();
		}

		public static string GetMaskedPanFromTrack2(SecretString track2, char maskChar, int prelen, int postlen) {
			// The extracted PAN is disposed once the masked text is built; passing false makes a
			// missing '=' throw instead of returning null.
			using (SecretString pan = ExtractPanFromTrack2(track2, false)) {
				return GetMaskedPan(pan, maskChar, prelen, postlen);
			}
		}

		public static string GetMaskedPanFromTrack2(string track2, char maskChar, int prelen, int postlen) {
			string pan = ExtractPanFromTrack2(track2);
			return GetMaskedPan(pan, maskChar, prelen, postlen);
		}

		/// <summary>
		/// Returns text of first N characters of PAN [if specified].  1..N-M chars of the
		/// PAN are replaced with XXXX[X]s.
		/// </summary>
		/// <param name="maskChar"></param>
		/// <param name="prelen"></param>
		/// <param name="postlen"></param>
		/// <returns></returns>
		public string GetMaskedPan(char maskChar, int prelen, int postlen) {
			if (_state != null) {
				// The clear PAN wins; an already-masked PAN is re-masked with the same lengths,
				// which rewrites only the characters between prefix and suffix.
				SecretString pan = _state.PAN;
				if (pan != null) {
					return GetMaskedPan(pan, maskChar, prelen, postlen);
				}
				string maskedPan = _state.PANMasked;
				if (maskedPan != null) {
					return GetMaskedPan(maskedPan, maskChar, prelen, postlen);
				}
			}
			// Without PAN data in the state, track 2 is tried before masked track 2; null means no
			// source held a PAN.
			if (_event.Track2 != null) {
				return GetMaskedPanFromTrack2(_event.Track2, maskChar, prelen, postlen);
			}
			if (_event.Track2Masked != null) {
				return GetMaskedPanFromTrack2(_event.Track2Masked, maskChar, prelen, postlen);
			}
			return null;
		}

		/// <summary>
		/// Get the language code.
		/// </summary>
		public string GetLanguageCode() {
			// When no state was supplied, this reads the shared default state's language.
			return _state.Language;
		}
	}
}
