/*
 * Reassembles chip tag data messages that may arrive split across several packets, and turns them
 * into ChipDataElement objects. ParseTagDataMessage reads a sequence digit and a packet type from
 * the header and buffers the text after the first FS. It checks the sequence digit on each
 * continuation packet, and on the last packet hands the whole payload to ParseTags. ParseTags
 * splits that payload on FS and parses each field by regex into a list and a map keyed by tag. An
 * encrypted track tag switches the parser to E2EE mode, which moves tags 0x57 and 0x5a to 0x2057
 * and 0x205a.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

using MsrLib;
using OperaServiceLibrary.SyroLix;
using ObviRia;
using MsrLib.Logging;

namespace ObviRia
{
	//////////////////////////////////////////////////


	///////////////////////////////
	// ChipDataParser
	//
	sealed class RbaChipDataParser
	{
		public const int ChipTag_Rba_EncryptedTrack2 = 0xff5f;
		public const int ChipTag_Rba_EncryptedTrack3 = 0xff61;

		public const int ChipTag_Rba_OnlinePin = 0x99;
		public const int ChipTag_Rba_IssuerScriptResults = 0x9f5b;

		public const int ChipTag_Vega_TACDefault = 0xdf03;
		public const int ChipTag_Vega_TACDenial = 0xdf04;
		public const int ChipTag_Vega_TACOnline = 0xdf05;

		public const int ChipTag_Rba_InteracAccountType = 0x1000;
		public const int ChipTag_Rba_PinEntryRequired = 0x1001;
		public const int ChipTag_Rba_SignatureRequired = 0x1002;
		public const int ChipTag_Rba_ConfirmationResponseCode = 0x1003;
		public const int ChipTag_Rba_HostResponseAvailable = 0x1004;
		public const int ChipTag_Rba_TransactionType = 0x1005;

		public const int ChipTag_Rba_SelectedTransactionLanguage = 0x100E;
		public const int ChipTag_Rba_PinEntrySuccess = 0x100F;
		public const int ChipTag_Rba_ErrorResponseCode = 0x1010;
		public const int ChipTag_Rba_SpecialCaseAuth = 0x1011;

		public const int ChipTag_Rba_MaskedTrack2 = 0x2057;
		public const int ChipTag_Rba_MaskedPan = 0x205a;

		IMsrLogger logger;

		StringBuilder accum;

		List<ChipDataElement> cdeList;    // increasingly necessary
		Dictionary<int, ChipDataElement> cdeMap;

		int nextseq;
		bool e2ee_mode;

		/// <summary>
		/// Groups are a source char, a hex tag id, a hex length, a format char and the value; for
		/// example "Z9F27:01:h80" gives tag 0x9F27, format 'h' and value "80".
		/// </summary>
		static readonly Regex emv_tag_re = new Regex(@"^(.)([0-9A-Fa-f]+):([0-9A-Fa-f]+):(.)(.*)$");

		/// <summary>
		/// Maps 0x57 to 0x2057 (ChipTag_Rba_MaskedTrack2) and 0x5a to 0x205a
		/// (ChipTag_Rba_MaskedPan); every other tag id is returned unchanged.
		/// </summary>
		static int GetE2EETag(int tagId)
		{
			// we copy the neighboring tag's data into this higher tag number
			// this is a little fragile, but I can't think of a way our sequences
			// would get out of order given the specified sequencing behavior in steady state
			if (tagId == 0x57 || tagId == 0x5a)
				return 0x2000 | tagId;
			return tagId;
		}

		public RbaChipDataParser(IMsrLogger logger)
		{
			this.logger = logger;
		}

		public List<ChipDataElement> GetChipDataElements()
		{
			return cdeList;
		}

		public ChipData GetChipData()
		{
			if (cdeList == null) return null;
			return new ChipData(cdeList);    // could also use map
		}

		public int[] GetMissingTags(params int[] desiredTags)
		{
			// Before any complete parse, or after one that produced no elements, the caller's own
			// array is returned unchanged as all missing.
			if (cdeMap == null || cdeMap.Count == 0)
				return desiredTags;

			List<int> missing = new List<int>();
			foreach (int tag in desiredTags)
			{
				if (!cdeMap.ContainsKey(tag))
					missing.Add(tag);
			}

			return missing.ToArray();
		}

		// We've seen one of the E2EE tags and therefore have been told that the terminal is
		// set for E2EE mode.  Replace all 'simple' EMV tags with 'encrypted' counterparts.

		void SetE2EEMode()
		{
			e2ee_mode = true;
			// This runs mid-parse, so only the fields earlier in the current payload are renamed
			// here; later fields are remapped as they are parsed, and the flag stays set for later
			// messages.
			for (int i = 0; i < cdeList.Count; i++)
			{
				// Our tag number mappings (which we are treating as opaque) are at least in header order.
				ChipDataElement cde = cdeList[i];
				int tid = GetE2EETag(cde.TagId);
				if (tid != cde.TagId)
				{
					// The list entry and the map key are both replaced so that the two views keep
					// agreeing.
					cdeList[i] = cde.CloneWithNewTagId(tid);
					cdeMap.Remove(cde.TagId);
					cdeMap[tid] = cdeList[i];
				}
			}
		}

		ChipDataElement ParseChipDataElement(string s)
		{
			try
			{
				Match m = emv_tag_re.Match(s);
				if (!m.Success)
					throw new Exception("Regex match failure");
				char source = m.Groups[1].Value[0];
				int tagId = Int32.Parse(m.Groups[2].Value, NumberStyles.HexNumber);

				if (tagId == ChipTag_Rba_EncryptedTrack2 || tagId == ChipTag_Rba_EncryptedTrack3)
					SetE2EEMode();
				else if (e2ee_mode)
				{
					tagId = GetE2EETag(tagId);
					// A hex tag such as "0" parses to zero and is skipped rather than stored.
					if (tagId <= 0)
						return null;    // ignore this tag
				}

				// The length is parsed only so that a non-hex length throws; its value is
				// discarded.
				Int32.Parse(m.Groups[3].Value, NumberStyles.HexNumber);
				char type = m.Groups[4].Value[0];
				string value = m.Groups[5].Value;
				switch (type)
				{
					case 'a':
						return ChipDataElement.CreateText(tagId, value);
					case 'h':
						return ChipDataElement.CreateBcd(tagId, value);
					default:
						throw new Exception("Unknown format code: " + type);
				}
			}
			catch (Exception ex)
			{
				// Regex mismatches, unknown format codes and parse errors are all rethrown with
				// the offending field text, and the original exception is kept as the inner one.
				throw new Exception("Error parsing chip tag data '" + s + "': " + ex.Message, ex);
			}
		}

		static int FindNextField(string s, int offset)
		{
			int index = s.IndexOf('\u001c', offset);
			if (index < 0)
				return -1;
			// Returns the position just past the next 0x1C (FS), or -1 if there is none.
			return index + 1;
		}

		void ParseTags(string tagData)
		{
			// scan for tags
			string[] fields = tagData.Split(RbaMsrDevice.FS_array);

			// Each call replaces the list and the map, discarding the previous message's elements.
			cdeList = new List<ChipDataElement>(fields.Length);
			cdeMap = new Dictionary<int, ChipDataElement>();

			for (int i = 0; i < fields.Length; i++)
			{
				if (fields[i].Length == 0)
					continue;
				ChipDataElement element = ParseChipDataElement(fields[i]);
				if (element != null)
				{
					// On a duplicate tag the map keeps the later element, while the list keeps
					// both.
					cdeMap[element.TagId] = element;
					cdeList.Add(element);
				}
			}
		}

		public void InheritChipData(IEnumerable<ChipDataElement> inheritedElements)
		{
			// The map only exists after a completed parse, and tags that are already present win
			// over inherited ones.
			foreach (ChipDataElement element in inheritedElements)
			{
				if (!cdeMap.ContainsKey(element.TagId))
				{
					cdeMap[element.TagId] = element;
					cdeList.Add(element);
				}
			}
		}

		public bool ParseTagDataMessage(string message)
		{
			// how to deal with the message
			char monthDigit = message[7];
			char typeCode = message[8];
			// The header digit at index 7 becomes the sequence number, so '4' gives 4; the type
			// code at index 8 is '0' for a single packet, '1' for the first, '2' for a middle and
			// '3' for the last.
			int seq = monthDigit - '0';
			bool firstPkt, lastPkt;
			switch (typeCode)
			{
				case '0':
					firstPkt = true;
					lastPkt = true;
					break;
				case '1':
					firstPkt = true;
					lastPkt = false;
					break;
				case '2':
					firstPkt = false;
					lastPkt
					= false;
					break;
				case '3':
					firstPkt = false;
					lastPkt = true;
					break;
				default:
					throw new Exception("Unknown packet type code: " + typeCode);
			}

			if (logger != null && logger.WillLog(MsrLogLevel.Debug2))
				logger.LogMessage(MsrLogLevel.Debug2, "Got chip message: First={0}, Last={1}, Seq={2} (ExpectedSeq={3})", firstPkt, lastPkt, seq, nextseq);

			// look for the first field separator
			int fsIndex = FindNextField(message, 0);
			if (fsIndex < 0)
				throw new Exception("FS not found in chip data message");

			if (firstPkt)
			{
				if (lastPkt)
				{
					// one-packet EMV data
					ParseTags(message.Substring(fsIndex));

					return true;
				}
				else
				{
					// begin accumulation
					accum = new StringBuilder(message, fsIndex, message.Length - fsIndex, message.Length);
				}
			}
			else
			{
				if (seq != nextseq)
				{
					throw new Exception(String.Format("Chip data message sequence error (expecting {0}, got {1})", nextseq, seq));
				}

				// Only the text after this packet's header FS is appended, so packet headers are
				// dropped and the payloads join directly.
				accum.Append(message, fsIndex, message.Length - fsIndex);
			}

			// last packet?  now we can parse accum stringbuilder
			if (lastPkt)
			{
				// parse string
				ParseTags(accum.ToString());

				// True means a complete tag set is ready; false means more packets are expected.
				return true;
			}

			// prepare for next one
			nextseq = seq + 1;
			// The sequence is a single digit, so after packet 9 the next one expected is 0.
			if (nextseq == 10)
				nextseq = 0;
			return false;
		}
	}
}
