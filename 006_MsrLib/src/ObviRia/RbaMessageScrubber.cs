using System;

namespace ObviRia{
	/// <summary>
	/// Masks card data in a message; the caller's array stays untouched until the first scrub
	/// copies it.
	/// </summary>
	internal class RbaMessageScrubber {
		const byte FS = 0x1c;
		const byte T1_NAME_DELIM = (byte)'^';

		public RbaMessageScrubber(byte[] msg) {
			this._msg = msg;
		}

		public int Length {
			get { return _msg.Length; }
		}
		public bool Forked {
			get { return _forked; }
		}
		public byte[] ScrubbedMessage {
			get { return _msg; }
		}
		private byte[] Fork() {
			if (!_forked) {
				// Copy on first write, so unscrubbed messages cost no allocation.
				_msg = (byte[])_msg.Clone();
				_forked = true;
			}
			return _msg;
		}

		/// <summary>
		/// Find the end of a field starting at a specific offset. 
		/// If the field is not terminated by an FS it ends at the end of the buffer.
		/// </summary>
		/// <param name="start"> the offset of the start of the field</param>
		/// <returns>One past the end of the field</returns>
		public int GetFieldEnd(int start) {
			int end = IndexOf(FS, start);
			if (end<0)
				end = _msg.Length;
			return end;
		}

		public int IndexOf(byte b, int start) {
			return Array.IndexOf(_msg, b, start);
		}

		public void ScrubRange(int start, int end) {
			byte[] msg = Fork();
			// An end at or before start writes nothing.
			for (int i = start; i < end; ++i)
				msg[i] = (byte)'*';
		}

		public void ScrubTrack1(int start, int stop) {
			if (start == stop)
				return;

			if (_msg[start] != (byte)'B')
				return;

			// Keeps the first 6 and last 4 PAN digits after the 'B' format code, and 7 bytes after
			// the second '^' before masking to the end.
			int bracket1 = start + 1, bracket1start = bracket1;
			int bracket2, bracket2start;
			int fwdslash;

			bracket2 = IndexOf(T1_NAME_DELIM, bracket1);
			if (bracket2 > stop)
				bracket2 = stop;
			ScrubRange(bracket1start + 6, bracket2 - 4);

			bracket2start = bracket2 + 1;
			fwdslash = IndexOf(T1_NAME_DELIM, bracket2start);
			if (fwdslash < 0)
				fwdslash = bracket2start - 8;
			ScrubRange(fwdslash + 1 + 7, stop);
		}

		public void ScrubTrack2(int start, int stop) {
			ScrubTrack2(start, stop, (byte)'=');
		}
		public void ScrubTrack2(int start, int stop, byte separator) {
			if (start == stop)
				return;

			int equal = IndexOf(separator, start);

			if (equal < 0)
				equal = start - 8;

			if (equal > stop)
				equal = stop;

			// With separator at start+16: bytes start+6 to start+11 masked, 7 kept after it.
			ScrubRange(start + 6, equal - 4);
			ScrubRange(equal + 1 + 7, stop);
		}
		public void ScrubPan(int start, int stop) {
			// PANs of 10 bytes or fewer are left unmasked.
			if (stop >= start && stop - start <= 10)
				return; // short pans (such as PS2000 ids) are not to be scrubbed

			ScrubRange(start + 6, stop - 4);
		}

		private byte[] _msg;
		private bool _forked;
	}
}
