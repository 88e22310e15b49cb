/*
 * Converts between a flat TLV byte layout and ChipDataElement objects. Each element is a two-byte
 * big-endian tag, a two-byte big-endian length and that many value bytes. ParseTlvData walks a
 * buffer range into elements, and EncodeTlvElement writes the same layout, so EncodeTlvData output
 * can be parsed back.
 */
using System;
using System.Collections.Generic;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using System.IO;

namespace ObviRia
{
    internal static class CpxTlvParser
    {
        /// <summary>
        /// Bytes 9F 02 00 06 followed by six bytes give tag 0x9F02 with a six-byte value, and the
        /// loop then jumps past those six bytes. A header shorter than four bytes, or a length
        /// running past offset + count, throws InvalidDataException. Once the ChipTag_VegaE2EEData
        /// element has been seen, later elements with a tag in E2EEIgnoreTags are skipped; ones
        /// before it are kept.
        /// </summary>
        public static ChipDataElement[] ParseTlvData(byte[] buffer, int offset, int count)
        {
            var cdeList = new List<ChipDataElement>();
            bool e2eeFormat = false;
        
            int end = offset + count;

            int tagLen;
            for (; offset < end; offset += tagLen)
            {
                if (end - offset < 4)
                    throw new InvalidDataException("Truncated TLV element header");

                int tagId = buffer[offset++] << 8;
                tagId |= buffer[offset++];
                tagLen = buffer[offset++] << 8;
                tagLen |= buffer[offset++];

                if (tagLen > end - offset)
                    throw new InvalidDataException("TLV element length exceeds available data");

                if (tagId == ChipTag_VegaE2EEData)
                {
                    e2eeFormat = true;
                }
                else if (e2eeFormat && Array.IndexOf(E2EEIgnoreTags, tagId) >= 0)
                {
                    // continue still runs the loop's offset += tagLen, so the skipped value's
                    // bytes are stepped over.
                    continue;
                }

                // The value is passed as an ArraySegment over the caller's buffer at the value's
                // position.
                var cde = new ChipDataElement(tagId, new ArraySegment<byte>(buffer, offset, tagLen));
                cdeList.Add(cde);
            }

            return cdeList.ToArray();
        }

        public static void EncodeTlvElement(Stream ms, ChipDataElement cde)
        {
            // A null element writes nothing.
            if (cde == null)
                return;

            ms.WriteByte((byte)(cde.TagId >> 8));
            ms.WriteByte((byte)(cde.TagId & 0xFF));

            // Encode tag length
            byte[] valueBytes = cde.Value;
            ms.WriteByte((byte)(valueBytes.Length >> 8));
            ms.WriteByte((byte)(valueBytes.Length & 0xFF));
            ms.Write(valueBytes, 0, valueBytes.Length);
        }

        public static byte[] EncodeTlvData(IEnumerable<ChipDataElement> elements)
        {
            if (elements == null)
                return null;
            MemoryStream ms = new MemoryStream();
            EncodeTlvDataTo(ms, elements);
            return ms.ToArray();
        }

        public static void EncodeTlvDataTo(Stream ms, IEnumerable<ChipDataElement> elements)
        {
            foreach (var cde in elements)
            {
                EncodeTlvElement(ms, cde);
            }
        }

        /// <summary>
        /// Tags that ParseTlvData drops once a ChipTag_VegaE2EEData element has been seen.
        /// </summary>
        static readonly int[] E2EEIgnoreTags = { MsrLib.ChipTags.Track2EquivalentData, MsrLib.ChipTags.ApplicationPrimaryAccountNumberPAN, MsrLib.ChipTags.ApplicationExpirationDate };

        public const int ChipTag_VegaE2EEData = 0xFF1D;
        
        #region EMV result tags

        public const int ChipTag_VegaIssuerScriptResults = 0xDF11;

        #endregion
        #region TAC tags

        public const int ChipTag_Vega_TACDefault = 0xdf03;
        public const int ChipTag_Vega_TACDenial =  0xdf04;
        public const int ChipTag_Vega_TACOnline =  0xdf05;

        #endregion
    }
}
