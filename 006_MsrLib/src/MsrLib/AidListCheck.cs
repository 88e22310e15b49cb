using System;
using System.Collections.Generic;

namespace MsrLib
{
	/// <summary>
	/// AID List operates on bit-maps to fully match any AID,
	/// or any subset of an AID. When parsing, a nybble is
	/// consumed from the AID and compared against a nybble
	/// (hex digit) specified in the list. This comparison operation
	/// has one of four possible results (ignoring errors):
	///		UNKNOWN - the AID contains a bit that doesn't have a
	///				representation in the list pattern. that means
	///				there is a mismatch between the AID and the list,
	///				and we know it for sure now.
	///		EQUAL - the AID contains a nybble that is bit-for-bit equal
	///			to the expected pattern. that doesn't mean it is a match
	///			yet, but we haven't learned enough to make that decision yet
	///		GREATER-THAN - the AID contains a nybble that exceeds the
	///			bit pattern we are interested in. this can indicate a
	///			match and also that the nybble did not match.
	///		LESS-THAN - the AID contains a nybble that is outside the
	///			range of possible bits we are interested in. essentially
	///			this means it is a mismatch between the AID and the list
	/// </summary>
	internal static class AidListCheck
	{
		enum NybbleCompareResult {
			ReturnMatch,
			KeepCheckingCurrentPattern,
			GoToNextPattern,
			ReturnNoMatch
		}

		/// <summary>
		/// Letters have bit 0x40 set, so 'A'..'F' map to 9 + 1..6 = 10..15; example: nybble 0xC
		/// against 'A' gives 2.
		/// </summary>
		public static int CompareNybbleToDigit(int nyb, char hexDigit)
		{
			if ((hexDigit & 0x40) == 0) {
				return nyb - (hexDigit & 0x0f);
			}

			return nyb - (9 + (hexDigit & 0x0f));
		}

		/// <summary>
		/// A star matches outright, a smaller nybble rejects the whole list, equality keeps
		/// checking, and a larger nybble moves to the next pattern.
		/// </summary>
		private static NybbleCompareResult DoNybbleCompare (int nybbleValue, char ch)
		{
			if (ch == '*') {
				return NybbleCompareResult.ReturnMatch;
			}

			int c = CompareNybbleToDigit (nybbleValue, ch);
			if (c < 0) return NybbleCompareResult.ReturnNoMatch;
			if (c == 0) return NybbleCompareResult.KeepCheckingCurrentPattern;
			return NybbleCompareResult.GoToNextPattern;
		}

		/// <summary>
		/// The list holds hex patterns separated by ';'; each pattern is matched as a prefix of the
		/// AID one byte, or two hex digits, at a time.
		/// </summary>
		public static bool IsAidOnList (byte[] aid, string aid_list)
		{
			if (aid == null || aid.Length == 0) {
				return false;
			}

			int offset = 0;

			for (int i = 0; i < aid_list.Length; i++) {
				char ch = aid_list[i];
				if (ch == '*') {
					// all AIDs match
					return true;
				} else if (ch == ';') {
					// A pattern matches only if it consumed the whole AID; otherwise matching
					// restarts at the AID's first byte for the next pattern.
					if (offset == aid.Length) {
						// fully consumed aid, it's a match
						return true;
					} else {
						offset = 0;
						continue;
					}
				} else if (i + 1 >= aid_list.Length) {
					break;
				}

				NybbleCompareResult r;
				if (offset >= aid.Length) {
					// can't continue matching, aid is too short.
					r = NybbleCompareResult.GoToNextPattern;
				} else {
					r = DoNybbleCompare((aid[offset] >> 4) & 0x0f, ch);
				}


				if (r == NybbleCompareResult.KeepCheckingCurrentPattern) {
					// pattern matches the high bits so far, check the low bits
					i++;
					ch = aid_list[i];
					// The low digit is compared only when the high digit was equal, and the AID
					// then advances by one byte.
					r = DoNybbleCompare(aid[offset] & 0x0f, ch);
					offset++;
				}

				switch (r) {
				case NybbleCompareResult.ReturnMatch:
					return true;
				case NybbleCompareResult.ReturnNoMatch:
					return false;
				}


				if (r == NybbleCompareResult.GoToNextPattern) {
					// On GoToNextPattern, skip to the next ';' so the loop's ';' branch resets the
					// offset; with no more patterns the AID is not on the list.
					int nextsep = aid_list.IndexOf(';', i);
					if (nextsep < 0) {
						return false;
					}

					offset = 0;
					i = nextsep;
				}
			}

			// Reached when the list ends without a trailing ';'; the last pattern matches only if
			// it consumed the whole AID.
			return offset == aid.Length;
		}
	}
}
