/*
 * Encodes text with ASCII passed through as one byte, and each character in a fixed table written
 * as ESC plus a byte of 0x30 plus its table index. ESC itself and characters outside the table
 * become '?'. The static constructor fills the table from code page 437 bytes. It keeps one copy
 * in original order for decoding and one sorted, paired with its escape bytes, for binary search
 * when encoding.
 */
using System;
using System.Text;

namespace ObviRia
{
	internal class CpxEncoding : Encoding
	{
		private const byte ESC = 27;
		private const byte ReplacementChar = (byte)'?';

		public static readonly CpxEncoding Instance;

		private static readonly char[] encode_chars;
		private static readonly byte[] encode_bytes;
		private static readonly char[] decode_chars;

		static CpxEncoding()
		{
			Instance = new CpxEncoding();

			//CPX's CP437_esc.txt contains encodings for chars 128 (0x80) to 255 (0xff).
			byte[] encs = new byte[128];
			for (int i = 0; i < encs.Length; i++)
			{
				encs[i] = (byte)(i + 128);
			}

			decode_chars = GetEscapeList();
			
			encode_chars = (char[])decode_chars.Clone();

			for (int i = 0; i < encs.Length; i++)
			{
				// Entry i gets i + 0x30, e.g. entry 0 gives 0x30 and entry 5 gives 0x35.
				encs[i] = (byte)((encs[i] & 0x7f) + 0x30);
			}

			encode_bytes = encs;

			// Sorting the keys also moves each escape byte with its character, so the pairs stay
			// matched.
			Array.Sort(encode_chars, encode_bytes);
		}

		private static char[] GetEscapeList()
		{
			Encoding cp437 = Encoding.GetEncoding(437);
			byte[] barr = new byte[] { 0x80, 0x81, 0x82, 0x83, 0x85, 0x87, 0x88, 0x89, 0x8A, 0x8B,
				0x8C, 0x90, 0x93, 0x96, 0x97, 0x9A, 0xE2, 0xE3, 0xE4, 0xE5, 0xE7, 0xEA, 0xEB,};
			char[] cList = new char[128];
			int defCount = cp437.GetChars(barr, 0, barr.Length, cList, 0);
			// Unused table slots become '?', which is below 128 and so is never encoded through
			// the table.
			while (defCount < cList.Length)
			{
				cList[defCount++] = '?';
			}

			return cList;
		}

		public override int GetByteCount(char[] chars, int index, int count)
		{
			int result = count;

			int end = index + count;

			for (int i = index; i < end; i++)
			{
				char ch = chars[i];

				// Each table character costs one extra byte for its ESC prefix; all others, ESC
				// included, cost one byte.
				if (ch > 127 && Array.BinarySearch(encode_chars, ch) >= 0)
				{
					result++;
				}
			}

			return result;
		}

		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			int ret = byteIndex;

			int end = charIndex + charCount;

			for (int i = charIndex; i < end; i++)
			{
				char ch = chars[i];

				if (ch == ESC)
				{
					bytes[ret++] = ReplacementChar;
				}
				else if (ch < 128)
				{
					bytes[ret++] = (byte)ch;
				}
				else
				{
					int iIndex = Array.BinarySearch(encode_chars, ch);

					if (iIndex >= 0)
					{
						bytes[ret++] = ESC;
						bytes[ret++] = encode_bytes[iIndex];
					}
					else
					{
						bytes[ret++] = ReplacementChar;
					}
				}
			}

			return ret - byteIndex;
		}

		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			int end = index + count;

			int escapeCount = 0;

			for (int i = index; i < end; i++)
			{
				if (bytes[i] == ESC)
				{
					escapeCount++;
				}
			}

			// Each ESC swallows the byte after it, so there is one char fewer per ESC.
			return count - escapeCount;
		}

		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			int ret = charIndex;

			int end = byteIndex + byteCount;

			for (int i = byteIndex; i < end; i++)
			{
				byte b = bytes[i];

				if (b == ESC)
				{
					// An ESC as the last byte is dropped.
					i++;
					if (i >= end)
					{
						break;
					}
					b = (byte)(bytes[i] - 0x30);
					chars[ret++] = decode_chars[b];
				}
				else
				{
					chars[ret++] = (char)b;
				}
			}

			return ret - charIndex;
		}

		public override int GetMaxByteCount(int charCount)
		{
			return charCount * 2;
		}

		public override int GetMaxCharCount(int byteCount)
		{
			return byteCount;
		}
	}
}
