/*
 * Wraps a byte message so that masking sensitive bytes never touches the caller's array. The first
 * write through any Segment calls Fork, which clones the array once; later reads and writes use
 * that copy. Segment is a view, given as an offset and count, into its owning message, and it can
 * be narrowed to subsegments or to delimiter-separated fields. Its track and PAN helpers keep the
 * first six and last four account digits plus a few bytes after the separator, and overwrite the
 * rest. Until something is scrubbed, GetScrubbedMessage returns the original array.
 */
using System;

namespace MsrLib
{
    class ScrubbedMessage
    {
        #region Some structs

        /// <summary>
        /// Copies of this struct share one owning message, so a scrub through any copy forks and
        /// changes the data that every view reads.
        /// </summary>
        public struct Segment
        {
            private readonly ScrubbedMessage msg;
            private readonly Int32 Offset;
            public readonly Int32 Count;

            public Segment(ScrubbedMessage message)
                : this(message, 0, message.Length)
            {
            }

            private Segment(ScrubbedMessage message, Int32 offset, Int32 count)
            {
                this.msg = message;
                this.Offset = offset;
                this.Count = count;
            }

            public Segment GetSubsegment(Int32 offset, Int32 count)
            {
                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset", offset, "Offset may not be negative");
                if (count < 0)
                    throw new ArgumentOutOfRangeException("count", count, "Count may not be negative");
                // Example: Count 10, offset 4, count 7 gives 6 < 7, so the subsegment would run
                // past the end and is rejected.
                if (Count - offset < count)
                    throw new ArgumentException("Offset and count must refer to a subsegment entirely contained within this segment");

                return new Segment(msg, Offset + offset, count);
            }

            /// <summary>
            /// Example: a segment "AB=CD" with field_start 0 and delimiter '=' gives field "AB" and
            /// next_field_start 3. With no delimiter the field runs to Count and next_field_start
            /// equals Count, so further calls yield empty fields.
            /// </summary>
            public Segment GetFieldSubsegment(Int32 field_start, Byte delimiter, out Int32 next_field_start)
            {
                if (field_start < 0)
                    throw new ArgumentOutOfRangeException("field_start", field_start, "Offset may not be negative");
                if (field_start > Count)
                    throw new ArgumentOutOfRangeException("field_start", field_start, "Offset must lie within the segment.");

                // At this point, field_start  must be <= Count.
                Int32 field_end = GetFieldEnd(field_start, delimiter);
                next_field_start = field_end + ((field_end == Count) ? 0 : 1);
                return new Segment(msg, Offset + field_start, field_end - field_start);
            }

            public Segment this[Int32 offset, Int32 count]
            {
                get { return this.GetSubsegment(offset, count); }
            }

            public Segment Skip(Int32 count)
            {
                // A count larger than Count makes the second argument negative, which
                // GetSubsegment rejects.
                return this.GetSubsegment(count, Count - count);
            }


            public ArraySegment<Byte> Contents
            {
                get
                {
                    // This reads msg._msg when called, so it shows the original bytes before any
                    // fork and the scrubbed copy after.
                    return new ArraySegment<Byte>(msg._msg, Offset, Count);
                }
            }

            public ArraySegment<Byte> GetContentsForScrubbing()
            {
                // Forks first, so writes through the returned segment land in the private copy.
                return new ArraySegment<Byte>(msg.Fork(), Offset, Count);
            }

            public Int32 GetFieldEnd(Int32 start, Byte delimiter)
            {
                // Array.IndexOf works in absolute array positions; subtracting Offset makes the
                // result segment-relative, and a missing delimiter yields Count.
                Int32 end = Array.IndexOf<Byte>(msg._msg, delimiter, Offset + start, Count - start);
                return (end >= 0) ? end - Offset : Count;
            }

            public Int32 IndexOf(Byte b, Int32 start)
            {
                Int32 end = Array.IndexOf<Byte>(msg._msg, b, Offset + start, Count - start);
                // Unlike GetFieldEnd, a missing byte yields -1.
                return (end >= 0) ? end - Offset : end;
            }

            public void Scrub()
            {
                this.Scrub(DEFAULT_SCRUB_VALUE);
            }

            public void Scrub(Byte b)
            {
                Byte[] data = msg.Fork();
                for (Int32 i = Offset; i < Offset + Count; i++)
                    data[i] = b;
            }

            public void Scrub(Converter<Byte, Byte> scrubMethod)
            {
                Byte[] data = msg.Fork();
                for (Int32 i = Offset; i < Offset + Count; i++)
                    data[i] = scrubMethod(data[i]);
            }

            const Byte DEFAULT_SCRUB_VALUE = 42;

            const Byte T1_NAME_DELIM = 0x5E; //'^'

            /// <summary>
            /// start and end are segment-relative, with end exclusive; when start &gt;= end nothing
            /// is written.
            /// </summary>
            private void ScrubRange(Int32 start, Int32 end)
            {
                Byte[] data = msg.Fork();
                for (Int32 i = Offset + start; i < Offset + end; i++)
                    data[i] = DEFAULT_SCRUB_VALUE;
            }

            public void ScrubTrack1()
            {
                Int32 count = Count;
                if (count == 0)
                    return;

                // Only data starting with 'B' is masked; anything else is left untouched.
                if (msg._msg[Offset] != 'B')
                    return;

                Int32 start = 1;
                Int32 end = this.IndexOf(T1_NAME_DELIM, start);
                if (end > count)
                    end = count;        // This track1 data is corrupted.

                // Example: "B4111111111111111^NAME^..." has its first '^' at 17, so bytes 7 to 12
                // are masked, keeping "411111" and the last four digits "1111".
                this.ScrubRange(start + 6, end - 4);

                start = end + 1;
                Int32 field_end = this.IndexOf(T1_NAME_DELIM, start);

                // After the second '^' the next 7 bytes are kept and everything to the end of the
                // segment is masked.
                this.ScrubRange(field_end + 1 + 7, count);
            }

            public void ScrubTrack2()
            {
                this.ScrubTrack2((Byte)'=');
            }

            public void ScrubTrack2(Byte separator)
            {
                Int32 count = Count;
                if (count == 0)
                    return;

                Int32 end = IndexOf(separator, 0);
                // With no separator, -8 makes the first range empty and the second start at 0, so
                // the whole segment is masked.
                if (end < 0)
                    end = -8;
                if (end > count)
                    end = count;

                // Example: "4111111111111111=2512..." has '=' at 16, so bytes 6 to 11 are masked;
                // then the 7 bytes after '=' are kept and the rest from 24 onward is masked.
                ScrubRange(6, end - 4);
                ScrubRange(end + 1 + 7, count);
            }

            public void ScrubPan()
            {
                // Segments of 10 bytes or fewer are left as they are; a 16-digit PAN has bytes 6
                // to 11 masked.
                if (Count > 10)
                    ScrubRange(6, Count - 4);
            }
        }
        #endregion

        private Boolean _scrubbed;
        /// <summary>
        /// A flag set by callers, independent of whether any byte was actually changed.
        /// </summary>
        public Boolean IsFullyScrubbed
        {
            get { return _scrubbed; }
            set { _scrubbed = value; }
        }

        private Boolean _forked;
        private Byte[] _msg;

        public Int32 Length
        {
            get { return _msg.Length; }
        }

        /// <summary>
        /// True once a scrub has forked the data, meaning the returned array is a private copy.
        /// </summary>
        public Boolean Scrubbed
        {
            get { return _forked; }
        }

        public Byte[] GetScrubbedMessage()
        {
            // Before any scrub this is the very array passed to the constructor.
            return _msg;
        }

        public Segment FullMessage
        {
            get { return new ScrubbedMessage.Segment(this);  }
        }

        private Byte[] Fork()
        {
            // The clone happens only once, so every later scrub writes into the same copy.
            if (!_forked)
            {
                _msg = (Byte[]) _msg.Clone();
                _forked = true;
            }

            return _msg;
        }

        public ScrubbedMessage(Byte[] message)
        {
            // The reference is kept, not copied; Fork does the copying only when a write first
            // happens.
            this._msg = message;
        }

    }
}
