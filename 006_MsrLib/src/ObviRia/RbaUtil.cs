using System;
using System.Text;
using MsrLib.Logging;

namespace ObviRia
{
    /// <summary>
    /// Codes start at 2 and Unknown is -1, so the default value of zero matches no member.
    /// </summary>
    internal enum RbaChipMessageType {
        Unknown = -1,
        TransPrep = 0x02,
        AuthReq = 0x03,
        AuthRsp = 0x04,
        Confirm = 0x05
    }

    /// <summary>
    /// This is a companion class to RBA.
    /// </summary>
    static class RbaUtil
    {
        // All 32 control characters in ASCII have mnemonic abbreviations.
        private static readonly string[] ControlNames = new string[] { 
                "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", 
                "BS", "TAB", "LF", "VT", "FF", "CR", "SO", "SI", 
                "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", 
                "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US" 
        };

        /// <summary>
        /// Separates the numeric message id from the rest of the message body.
        /// </summary>
        private const byte MsgIdSeparator = (byte)'.';

        /// <summary>
        /// This logic corresponds to the RBADevice.m file from the MagTek iPhone SDK v1.2.
        /// Note that this method intentionally does NOT use the StringScanner, because
        /// we needed to disallow negative numbers in Int32.Parse.
        /// 
        /// This method assumes that <paramref name="buffer"/> contains ASCII-encoded
        /// decimal digits (or a period character).
        /// </summary>
        /// <param name="buffer">Opaque array segment.</param>
        public static RbaChipMessageType GetChipMessageType(ArraySegment<byte> buffer)
        {
            // Try to extract out message type from RBA data.
            if (buffer.Count >= 6)
            {
                int msgType = 0;
                int msgLength = 0;
                // Note: this loop assumes that the buffer contains no negative
                // numbers.  It also assumes that fewer than 10 digits will be read,
                // even if the period is missing.
                byte[] bytes = buffer.Array;
                // The first 3 bytes are skipped, so the chip message id is read from offset 3
                // onwards.
                int bLen = buffer.Count - 3;
                for (int i = buffer.Offset + 3; bLen > 0; bLen--, i++)
                {
                    byte b = bytes[i];
                    if (b == MsgIdSeparator)
                    {
                        break;
                    }
                    if (b < '0' || b > '9')
                    {
                        return RbaChipMessageType.Unknown;
                    }
                    // Each ASCII digit is masked to its value; for example, the bytes '3' and '3'
                    // give 33.
                    msgType = (msgType * 10) + (b & 0x0F);
                    msgLength++;
                }

                // bLen stays positive only if the separator was found, so a buffer without a
                // period is Unknown; exactly 2 digits are required.
                if ((bLen > 0) && (msgLength >= 2) && (msgLength <= 2))
                {
                    // For EMV messages, there are more than 2 digits between start of
                    // packet and period.  But we won't read digits past the period.
                    // For text messages, there are two digits between start of packet
                    // and the period.
                    return (RbaChipMessageType)msgType;
                }
            }
            return RbaChipMessageType.Unknown;
        }

        /// <summary>
        /// This method corresponds to the RBADevice.m file from the MagTek iPhone SDK v1.2.
        /// Note that this method intentionally does NOT use the StringScanner.
        /// </summary>
        public static RbaMessageType GetMessageType(ArraySegment<byte> buffer)
        {
            // Try to extract out message type from RBA data.
            if (buffer.Count >= 2)
            {
                int msgType = 0;
                int msgLength = 0;
                // Note: this loop assumes that the buffer contains no negative
                // numbers.  It also assumes that fewer than 10 digits will be read,
                // even if the period is missing.
                byte[] bytes = buffer.Array;
                // Unlike the chip variant, the id is read from the very start of the buffer.
                int bLen = buffer.Count;
                for (int i = buffer.Offset; bLen > 0; bLen--, i++)
                {
                    byte b = bytes[i];
                    if (b == MsgIdSeparator)
                    {
                        break;
                    }
                    if (b < '0' || b > '9')
                    {
                        return RbaMessageType.Unknown;
                    }
                    msgType = (msgType * 10) + (b & 0x0F);
                    msgLength++;
                }
                // For example "00." yields 0, while "1." or "123." yield Unknown because exactly
                // two digits are required.
                if ((bLen > 0) && (msgLength >= 2) && (msgLength <= 2))
                {
                    // For EMV messages, there are more than 2 digits between start of
                    // packet and period.  But we won't read digits past the period.
                    // For text messages, there are two digits between start of packet
                    // and the period.
                    return (RbaMessageType)msgType;
                }
            }
            return RbaMessageType.Unknown;
        }

        /// <summary>
        /// Returns a mnemonic name for a control character.
        /// </summary>
        public static string GetControlName(byte b)
        {
            if (b == 0x7F) return "DEL";
            // Bytes 0x00 to 0x1F index the table directly; anything else, including high bytes, is
            // shown as xNN hex.
            if (b < 0x20) return ControlNames[b];
            return "x" + b.ToString("X2");
        }

        public static int GetControlChar(string controlName)
        {
            if (controlName == "DEL") return 0x7F;
            // Returns -1 for a name not in the table, because Array.IndexOf reports a miss that
            // way.
            return Array.IndexOf(ControlNames, controlName);
        }


        /// <summary>
        /// Lazily renders a byte range as loggable text: printable ASCII as-is, '[' doubled,
        /// control bytes as [NAME] or a [xHEX] block.
        /// </summary>
        public sealed class PrintableString
        {
            private const char ReplacementChar = '\uFFFD';

            private readonly byte[] _b;
            private readonly int _offset;
            private readonly int _count;
            private string _s = null;

            public PrintableString(byte[] b)
                : this(b, 0, b.Length)
            { }

            private static bool IsPrintable(char ch)
            {
                if (ch == '\0')
                    return false;
                // A byte that the ASCII decoder could not map comes back as this character and
                // counts as non-printable.
                if (ch == ReplacementChar)
                    return false;
                if (ch >= 0x20 && ch <= 0x7e)
                    return true;
                return false;
            }

            private static readonly string ReplacementCharStr = ReplacementChar.ToString();

            private static int GetRunEnd(Encoding e, byte[] b, int offset, int maxoffset, bool printableMode)
            {
                char[] chars = new char[e.GetMaxCharCount(1)];

                int i = offset;
                while (i < maxoffset)
                {
                    int ret = e.GetChars(b, i, 1, chars, 0);
                    // Stops if the decoder produced no character for this byte, so the run ends
                    // there.
                    if (ret == 0)
                        break;

                    bool thisPrintable = IsPrintable(chars[0]);
                    if (thisPrintable != printableMode)
                        break;

                    i++;
                }
                return i;
            }

            private static int GetPrintableEnd(Encoding e, byte[] b, int offset, int maxoffset)
            {
                return GetRunEnd(e, b, offset, maxoffset, true);
            }

            private static int GetNonPrintableEnd(Encoding e, byte[] b, int offset, int maxoffset)
            {
                return GetRunEnd(e, b, offset, maxoffset, false);
            }

            private static readonly Encoding MyAsciiEncoding = CreateMyAsciiEncoding();

            private static bool LooksLikeBinaryMessage(byte[] message, int offset, int count)
            {
                int i = offset;
                while (i <  offset + count)
                {
                    byte b = message[i];
                    // A NUL byte, an STX not at the start, an ETX more than 2 bytes before the
                    // end, or 0xFF marks binary data and switches to hex output.
                    if (b == 0)
                        return true;
                    if (b == 0x02 && i > offset)
                        return true;
                    if (b == 0x03 && i < (offset + count - 2))
                        return true;
                    if (b == 0xFF)
                        return true;
                    i++;
                }
                return false;
            }

            private static Encoding CreateMyAsciiEncoding()
            {
                // This is just like ASCIIEncoding, but uses our own
                // custom replacement char string instead of "?".
                var enc = (Encoding)Encoding.ASCII.Clone();
                // Non-ASCII bytes decode to U+FFFD instead of '?', so they stay distinguishable
                // from a real question mark.
                enc.DecoderFallback = new DecoderReplacementFallback(ReplacementCharStr);
                return enc;
            }

            public static string CreatePrintableString(byte[] b, int offset, int count, bool controlChars)
            {
                if (count == 0)
                    return String.Empty;

                // NOTE:
                // This uses custom rules for how to handle replacement characters
                // for binary data.
                // Various POS cash registers "unprintably" send an extraneous STX
                // character after the terminal information.
                // This message is coming to the rba.MessageReceived event.
                // MessageReceived(RBA) 41 chars: TM04*001 01.01.0108*SN=#10001P01234#220
                // 03.00.050211**DUKPT*10001P01099000000@116^0122100491F1^0121652A65D10F
                // 0F2/33A55E90C61A3721175E7D13879F3D34--------------9018900@Close[STX]
                var e = MyAsciiEncoding;
                
                int maxoffset = offset + count;

                // Needs to be a loose heuristic here.  There are many binary
                // messages where we don't care about the display of control
                // characters, so we don't want to have false positives on this.
                // Also, some messages we do want to see control characters,
                // and some examples of these have the STX and ETX at the start and end of
                // the message (but it of course also has '\0' characters in it).
                if (controlChars && LooksLikeBinaryMessage(b, offset, count))
                {
                    controlChars = false;
                }


                int runend = GetPrintableEnd(e, b, offset, maxoffset);
                string rv = e.GetString(b, offset, runend - offset);
                // The capacity is sized for the worst-case character count of the whole range.
                var presult = new StringBuilder(rv, 0, rv.Length, e.GetMaxCharCount(count));

                // To avoid the code path for square-bracket replacement below.
                presult.Replace("[", "[[");

                bool removedStx = false;
                // A framed STX..ETX plus one trailing byte, typically an LRC, is trimmed from the
                // loop and appended after it as [ETX][xNN].
                if (controlChars && count >= 3 && b[offset] == 0x02 && b[maxoffset-2] == 0x03)
                {
                    removedStx = true;
                    maxoffset -= 2;
                }

                int offs = runend;
                int nonprintend;
                int prend;
                int thissize;
                while (offs < maxoffset)
                {
                    nonprintend = GetNonPrintableEnd(e, b, offs, maxoffset);
                    int nonprintsize = nonprintend - offs;

                    prend = GetPrintableEnd(e, b, nonprintend, maxoffset);
                    int prsize = prend - nonprintend;

                    // Look for false printability: if we have a connection of less than 4 printable
                    // characters, and more than 2 NONprintable characters on either side of it,
                    // we'll strip the string part out and print the NONprintable part as hex.
                    if (prsize > 0)
                    {
                        // Either 1 NON-printable character, or AT LEAST 2 at either side.
                        if (!controlChars || nonprintsize > 1)
                        {
                            // Short printable runs under 4 characters are folded into the
                            // surrounding non-printable block, so binary noise that happens to be
                            // printable is shown as hex.
                            while (prend < maxoffset && prsize > 0 && prsize < 4)
                            {
                                // grab the next one and check again.
                                nonprintend = GetNonPrintableEnd(e, b, prend, maxoffset);
                                // This measures from offs, so nonprintsize grows across the merged
                                // runs.
                                nonprintsize = nonprintend - offs;

                                prend = GetPrintableEnd(e, b, nonprintend, maxoffset);
                                prsize = prend - nonprintend;
                            }
                        }
                    }

                    if (controlChars)
                    {
                        while (offs < nonprintend)
                        {
                            presult.Append('[').Append(RbaUtil.GetControlName(b[offs])).Append(']');
                            offs++;
                        }
                    }
                    else
                    {
                        presult.Append('[');
                        presult.Append('x');
                        while (offs < nonprintend)
                        {
                            presult.Append(b[offs].ToString("X2"));
                            offs++;
                        }
                        presult.Append(']');
                    }

                    offs = nonprintend;
                    if (offs >= maxoffset)
                        break;

                    // Calculate number of printable bytes we have to get from ASCII.
                    thissize = prend - offs;

                    string component = e.GetString(b, offs, thissize);

                    presult.Append(component.Replace("[", "[["));
                    offs = prend;
                }

                if (removedStx)
                {
                    // offs now sits on the ETX, so offs + 1 is the trailing byte that was trimmed
                    // off.
                    presult.Append("[ETX][x").Append(b[offs+1].ToString("X2")).Append("]");
                }

                return presult.ToString();
            }

            public PrintableString(byte[] b, int offset, int count)
            {
                _b = b;
                _offset = offset;
                _count = count;
            }

            public override String ToString()
            {
                if (_s == null)
                {
                    // Rendered once on first use and cached; later changes to the byte array are
                    // not reflected.
                    _s = CreatePrintableString(_b, _offset, _count, true);
                }
                return _s;
            }
        }

        /// <summary>
        /// The class is similar to PrintableString, except it performs no character set translation.
        /// </summary>
        public sealed class PrintableString2
        {

            static bool IsPrintable(byte b)
            {
                // Printable means 0x20 through 0x7E; everything else, including high bytes, is
                // shown as control or hex.
                return (((int)b) >= 0x20) && ((int)b) < 0x7F;
            }

            private static int GetRunEnd(byte[] b, int offset, int maxoffset, bool printableMode)
            {
                int i = offset;
                while (i < maxoffset)
                {
                    if (IsPrintable(b[i]) != printableMode)
                        break;
                    i++;
                }
                return i;
            }

            private static int GetPrintableEnd(byte[] b, int offset, int maxoffset)
            {
                while (offset < maxoffset && IsPrintable(b[offset]))
                {
                    offset++;
                }
                return offset;
            }

            private static int GetNonPrintableEnd(byte[] b, int offset, int maxoffset)
            {
                while (offset < maxoffset && !IsPrintable(b[offset]))
                {
                    offset++;
                }
                return offset;
            }

            /// <summary>
            /// Same binary heuristic as PrintableString, except that 0xFF alone does not trigger
            /// it.
            /// </summary>
            private static bool LooksLikeBinaryMessage(byte[] message, int offset, int count)
            {
                int i = offset;
                while (i < offset + count)
                {
                    byte b = message[i];
                    if (b == 0)
                        return true;
                    if (b == 0x02 && i > offset)
                        return true;
                    if (b == 0x03 && i < (offset + count - 2))
                        return true;
                    i++;
                }
                return false;
            }

            public static string CreatePrintableString(byte[] b, int offset, int count, bool controlChars)
            {
                if (count == 0)
                    return String.Empty;

                Encoding e = Encoding.ASCII;

                int maxoffset = offset + count;

                // Needs to be a loose heuristic here.  There are many binary
                // messages where we don't care about the display of control
                // characters, so we don't want to have false positives on this.
                // Also, some messages we do want to see control characters,
                // and some examples of these have the STX and ETX at the start and end of
                // the message (but it of course also has '\0' characters in it).
                if (controlChars && LooksLikeBinaryMessage(b, offset, count))
                {
                    controlChars = false;
                }


                int runend = GetPrintableEnd(b, offset, maxoffset);
                string rv = e.GetString(b, offset, runend - offset);
                // The capacity is count, because each byte maps to one character before any
                // escaping.
                var presult = new StringBuilder(rv, 0, rv.Length, count);

                // To avoid the code path for square-bracket replacement below.
                presult.Replace("[", "[[");

                bool removedStx = false;
                // A framed STX..ETX message has its ETX and trailing byte appended after the loop.
                if (controlChars && count >= 3 && b[offset] == 0x02 && b[maxoffset - 2] == 0x03)
                {
                    removedStx = true;
                    maxoffset -= 2;
                }

                int offs = runend;
                int nonprintend;
                int prend;
                int thissize;
                while (offs < maxoffset)
                {
                    nonprintend = GetNonPrintableEnd(b, offs, maxoffset);
                    int nonprintsize = nonprintend - offs;

                    prend = GetPrintableEnd(b, nonprintend, maxoffset);
                    int prsize = prend - nonprintend;

                    // Look for false printability: if we have a connection of less than 4 printable
                    // characters, and more than 2 NONprintable characters on either side of it,
                    // we'll strip the string part out and print the NONprintable part as hex.
                    if (prsize > 0)
                    {
                        // Either 1 NON-printable character, or AT LEAST 2 at either side.
                        if (!controlChars || nonprintsize > 1)
                        {
                            while (prend < maxoffset && prsize > 0 && prsize < 4)
                            {
                                // grab the next one and check again.
                                nonprintend = GetNonPrintableEnd(b, prend, maxoffset);
                                nonprintsize = nonprintend - offs;

                                prend = GetPrintableEnd(b, nonprintend, maxoffset);
                                prsize = prend - nonprintend;
                            }
                        }
                    }

                    if (controlChars)
                    {
                        for (int i = offs; i < nonprintend; i++)
                        {
                            presult.Append('[').Append(RbaUtil.GetControlName(b[i])).Append(']');
                        }
                    }
                    else
                    {
                        presult.Append('[');
                        presult.Append('x');
                        for (int i = offs; i < nonprintend; i++)
                        {
                            presult.Append(b[i].ToString("X2"));
                        }
                        presult.Append(']');
                    }

                    offs = nonprintend;
                    if (offs >= maxoffset)
                        break;

                    // Calculate number of printable bytes we have to get from ASCII.
                    thissize = prend - offs;

                    string component = e.GetString(b, offs, thissize);

                    presult.Append(component.Replace("[", "[["));
                    offs = prend;
                }

                if (removedStx)
                {
                    // offs ends on the ETX here, so offs + 1 is the byte that follows it.
                    presult.Append("[ETX][x").Append(b[offs + 1].ToString("X2")).Append("]");
                }

                return presult.ToString();
            }

            public PrintableString2()
            {
            }

        }
    }
}
