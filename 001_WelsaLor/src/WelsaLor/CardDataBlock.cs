/*
 * Holds card data as field-to-text entries and converts them to and from delimited text in two
 * formats. The first format uses '|' between entries and '=' inside each. Its text starts with a
 * version entry, which Parse discards and Serialize writes. The second format uses 0x1D and 0x1E
 * with no version. Two static tables translate between the short text keys and CardDataField
 * values. Keys not in the tables are dropped on parse and never written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelsaLor
{
    public class CardDataBlock
    {
        #region ParsingAndSerialization

        /// <summary>
        /// Also ends the version prefix: Parse drops everything up to the first '|'.
        /// </summary>
        private const char FCC_GROUP_SEPARATOR = '|';
        private const char FCC_RECORD_SEPARATOR = '=';
        private static readonly char[] FCC_GROUP_SEPARATOR_CHARS = new char[] { FCC_GROUP_SEPARATOR };
        private static readonly char[] FCC_RECORD_SEPARATOR_CHARS = new char[] { FCC_RECORD_SEPARATOR };
        private const char MICROS_GROUP_SEPARATOR = '\x1D';
        private const char MICROS_RECORD_SEPARATOR = '\x1E';
        private static readonly char[] MICROS_GROUP_SEPARATOR_CHARS = new char[] { MICROS_GROUP_SEPARATOR };
        private static readonly char[] MICROS_RECORD_SEPARATOR_CHARS = new char[] { MICROS_RECORD_SEPARATOR };
		/// <summary>
		/// Keyed by the int value of CardDataField and filled by the private constructor or the
		/// indexer.
		/// </summary>
		private readonly Dictionary<int, string> _values;

        public static CardDataBlock Parse(string block)
        {
            if (string.IsNullOrEmpty(block))
                return null;
            // With no '|', IndexOf gives -1 and Substring(0) keeps the whole block. With
            // "V=2|CT=xx", parsing starts at "CT=xx".
            int i = block.IndexOf(FCC_GROUP_SEPARATOR);
            return new CardDataBlock(block.Substring(i + 1), FCC_GROUP_SEPARATOR_CHARS, FCC_RECORD_SEPARATOR_CHARS);
        }

        public static CardDataBlock ParseMicros(string block)
        {
            if (string.IsNullOrEmpty(block))
                return null;
            return new CardDataBlock(block, MICROS_GROUP_SEPARATOR_CHARS, MICROS_RECORD_SEPARATOR_CHARS);
        }

        public string Serialize()
        {
            return Serialize(true, FCC_GROUP_SEPARATOR, FCC_RECORD_SEPARATOR);
        }

        public string SerializeMicros()
        {
            return Serialize(false, MICROS_GROUP_SEPARATOR, MICROS_RECORD_SEPARATOR);
        }

        private string Serialize(bool include_version, char GS, char RS)
        {
            var sb = new StringBuilder();
            // Adding "V=2" first also means every later entry is preceded by GS, matching the
            // prefix Parse strips.
            if (include_version)
                sb.Append("V=2");
            // Empty values and fields with no key are skipped. Example: {cardType:"xx", track2:""}
            // serializes as "V=2|CT=xx", and as "CT=xx" in the second format.
            foreach (var kvp in _values)
            {
                if (string.IsNullOrEmpty(kvp.Value))
                    continue;
                var key = GetKeyForField(kvp.Key);
                if (key == null)
                    continue;
                if (sb.Length > 0)
                    sb.Append(GS);
                sb.Append(key).Append(RS).Append(kvp.Value);
            }
            return sb.ToString();
        }

        public CardDataBlock()
        {
            _values = new Dictionary<int, string>();
        }

        private CardDataBlock(string block, char[] GS_array, char[] RS_array)
        {
            _values = new Dictionary<int, string>();
            if (block != null)
            {
                // RemoveEmptyEntries skips doubled or trailing separators. A part without RS
                // throws, so one bad entry rejects the whole block.
                foreach (var part in block.Split(GS_array, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Splitting into at most two parts keeps any later RS characters inside the
                    // value.
                    var pair = part.Split(RS_array, 2);
                    if (pair.Length != 2)
                        throw new InvalidOperationException("Missing RS in KVP block: " + part);
                    CardDataField key = GetFieldByKey(pair[0]);
                    if (key == CardDataField.Unknown)
                        continue;
                    // A repeated key overwrites the earlier value, so the last one in the block
                    // wins.
                    _values[(int)key] = pair[1];
                }
            }
        }

        public string this[CardDataField key]
        {
            get
            {
                string val;
                _values.TryGetValue((int)key, out val);
                return val;
            }
            set
            {
                int i = (int)key;
                // Assigning null removes the entry. Assigning "" keeps it, but Serialize leaves it
                // out.
                if (value == null)
                    _values.Remove(i);
                else
                    _values[i] = value;
            }
        }
		#endregion
		#region FieldMap

		/// <summary>
		/// map is for parsing and rmap for serializing. Both are filled once in the static
		/// constructor.
		/// </summary>
		private static readonly Dictionary<string, CardDataField> map;
		private static readonly Dictionary<int, string> rmap;

		public static CardDataField GetFieldByKey(string key)
		{
			CardDataField enm;
			// An absent key leaves enm at the enum's default value, which the constructor compares
			// with Unknown.
			map.TryGetValue(key, out enm);
			return enm;
		}

		public static string GetKeyForField(CardDataField fld)
		{
			return GetKeyForField((int)fld);
		}

		private static string GetKeyForField(int fld)
		{
			string key;
			rmap.TryGetValue(fld, out key);
			return key;
		}

		static CardDataBlock()
		{
			// following names are straight from specification document
			map = new Dictionary<string, CardDataField>(StringComparer.Ordinal);
			map.Add("CT", CardDataField.cardType);
			map.Add("PB", CardDataField.pinBlock);
			map.Add("PS", CardDataField.pinKsn);
			map.Add("AS", CardDataField.avsStreet);
			map.Add("AZ", CardDataField.avsZip);
			map.Add("DC", CardDataField.deviceCaps);
			map.Add("CP", CardDataField.cardPresent);
			map.Add("ET", CardDataField.encMode);
			map.Add("EM", CardDataField.entryMode);
			map.Add("MT", CardDataField.msrType);
			map.Add("T1", CardDataField.track1);
			map.Add("E1", CardDataField.track1e);
			map.Add("L1", CardDataField.track1len);
			map.Add("T2", CardDataField.track2);
			map.Add("E2", CardDataField.track2e);
			map.Add("L2", CardDataField.track2len);
			map.Add("T3", CardDataField.track3);
			map.Add("EB", CardDataField.tracke);
			map.Add("EK", CardDataField.trackKsn);
			map.Add("MC", CardDataField.magicCookie);
			map.Add("FD", CardDataField.freewayDecision);
			map.Add("FR", CardDataField.freewayResult);
			map.Add("PR", CardDataField.processorResult);
			map.Add("ME", CardDataField.processorMessage);
			map.Add("ED", CardDataField.emvData);
			map.Add("CD", CardDataField.msrControlData);
			map.Add("AP", CardDataField.approvalCode);
			map.Add("AA", CardDataField.approvedAmount);
			map.Add("DS", CardDataField.debitSequenceNumber);
			map.Add("MV", CardDataField.macValue);
			map.Add("HC", CardDataField.hostControlData);
			map.Add("MK", CardDataField.macKey);
			map.Add("PK", CardDataField.pinKey);
			map.Add("FK", CardDataField.fieldKey);
			map.Add("AT", CardDataField.accountType);
			map.Add("FM", CardDataField.fallbackReason);
			map.Add("SR", CardDataField.issuerScriptResults);
			map.Add("LC", CardDataField.languageCode);
			map.Add("M1", CardDataField.track1Masked);
			map.Add("M2", CardDataField.track2Masked);
			map.Add("DR", CardDataField.dccRate);
			map.Add("FC", CardDataField.dccCurrency);
			map.Add("FA", CardDataField.dccAmount);
			map.Add("DV", CardDataField.dccVerify);
			map.Add("DO", CardDataField.dccOption);
			map.Add("SN", CardDataField.serialNumber);
			map.Add("~~", CardDataField.specialFunction);

			// Built from map, so each field keeps exactly one key. rmap.Add would throw here if
			// two keys mapped to the same field.
			rmap = new Dictionary<int, string>(map.Count);
			foreach (var kvp in map)
				rmap.Add((int)kvp.Value, kvp.Key);
		}
		#endregion
	}
}
