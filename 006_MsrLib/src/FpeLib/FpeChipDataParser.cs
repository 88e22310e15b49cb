/*
 * Turns a parsed POS portal message into a list of EMV chip data elements, with a map from tag id
 * to element for lookups. ParseChipData (or ParseTagDataMessage) runs ParseTags. ParseTags reads
 * each form field named "Emv.Tag.<hex>" into one element and expands an "Emv.Tag.Blob" field into
 * the serialized elements it holds. Every element goes through AddChipDataElement into the list
 * and map the instance shares. When the message's e2eEncType field is present and not "0", tag ids
 * from named fields are remapped by GetE2EETag. After parsing, callers read the list or ChipData,
 * ask which tags are absent, or merge in elements from elsewhere with InheritChipData.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using OperaServiceLibrary.SyroLix;


namespace FpeLib
{
    internal sealed class FpeChipDataParser
    {
        #region Constants

        public const int ChipTag_MaskedTrack2     = 0x2057;
        public const int ChipTag_MaskedPan        = 0x205A;

        private const string FpeVar_e2eEncType = "e2eEncType";
        private const string e2eEncType_none = "0";
        private const string FpeVar_EmvTagBlob = "Emv.Tag.Blob";
        private const string FpeVar_EmvTagPrefix = "Emv.Tag.";
        private const int EmvTagPrefixLen = 8; // FpeVar_EmvTagPrefix.Length

        #endregion
        #region Private Members

        IMsrLogger logger;
        StringBuilder accum;
        /// <summary>
        /// Every element in arrival order, duplicates included; null until ParseTags runs.
        /// </summary>
        List<ChipDataElement> cdeList;
        /// <summary>
        /// Latest element per tag id; a later duplicate overwrites the earlier entry here while
        /// both stay in cdeList.
        /// </summary>
        Dictionary<int, ChipDataElement> cdeMap;
        int nextseq;
        /// <summary>
        /// Set by ParseTags from the e2eEncType field; when true, ParseChipDataElement remaps tag
        /// ids through GetE2EETag.
        /// </summary>
        bool e2ee_mode;

        #endregion
        #region Static Utilility Methods

        /// <summary>
        /// The two named ChipTags cases and 0x0056 (Track1) get bit 0x2000 set, so 0x57 becomes
        /// 0x2057, the value of ChipTag_MaskedTrack2. The three tags in the second group map to 0,
        /// which ParseChipDataElement treats as a field to drop. Any other id is returned
        /// unchanged.
        /// </summary>
        static int GetE2EETag(int tagId)
        {
            switch (tagId)
            {
                case MsrLib.ChipTags.Track2EquivalentData:  // Track2
                case MsrLib.ChipTags.ApplicationPrimaryAccountNumberPAN:  // PAN
                case 0x0056:  // Track1
                    return 0x2000 | tagId;
                case MsrLib.ChipTags.Track1DiscretionaryData:
                case 0x9F2F:
                case 0x9F6B:
                    return 0;
                default:
                    return tagId;
            }
        }

        #endregion
        #region Constructors

        public FpeChipDataParser(IMsrLogger logger)
        {
            this.logger = logger;
        }

        #endregion
        #region Public Methods

        public List<ChipDataElement> GetChipDataElements()
        {
            return cdeList;
        }

        /// <summary>
        /// Returns null before any parse, so callers can tell "not parsed" apart from an empty
        /// result.
        /// </summary>
        public ChipData GetChipData()
        {
            if (cdeList == null)
                return null;
            return new ChipData(cdeList);
        }

        /// <summary>
        /// Returns the desired tags not in cdeMap, in the order given. With nothing parsed yet, the
        /// caller's own array is returned as is.
        /// </summary>
        public int[] GetMissingTags(params int[] desiredTags)
        {
            // special case - nothing yet
            if (cdeMap == null || cdeMap.Count == 0)
                return desiredTags;

            List<int> missingTags = new List<int>();
            foreach (int tag in desiredTags)
            {
                if (!cdeMap.ContainsKey(tag))
                    missingTags.Add(tag);
            }

            return missingTags.ToArray();
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Applies E2EE mode to elements already parsed: each element in cdeList whose GetE2EETag
        /// id differs is replaced in place by a new element with the mapped id and the same value.
        /// cdeMap is not rebuilt.
        /// </summary>
        private void SetE2EEMode()
        {
            e2ee_mode = true;

            for (int i = 0; i < cdeList.Count; i++)
            {
                var cde = cdeList[i];
                int x = GetE2EETag(cde.TagId);
                if (x != cde.TagId)
                    cdeList[i] = new OperaServiceLibrary.SyroLix.ChipDataElement(x, cde.Value);
            }
        }

        /// <summary>
        /// With start 8, "Emv.Tag.9F02" yields 0x9F02 and "Emv.Tag.5A" yields 0x5A, while
        /// "Emv.Tag.123" has three digits and yields 0.
        /// </summary>
        static int ParseTagId(string s, int start)
        {
            int i;
            int nc = s.Length - start;

            // parse a 2/4-digit hex number
            // return 0 on error, to ignore undefined tag ids
            switch (nc)
            {
                case 2:
                case 4:
                    {
                        int val = 0;
                        for (i = start; i < s.Length; i++)
                        {
                            byte b = HexUtil.FromHexDigit(s[i]);
                            // A FromHexDigit result above 0x0F marks a non-hex character and
                            // rejects the whole name.
                            if (b > 0x0F)
                                return 0;
                            val = (val << 4) | b;
                        }
                        return val;
                    }
            }

            return 0;
        }

        /// <summary>
        /// Returns null for fields that are not "Emv.Tag." entries and for ids that parse or map to
        /// 0. The three text tags keep their value as text, and all other tags go through
        /// CreateBcd. Any exception is rethrown with the field name prepended and the original kept
        /// as the inner exception.
        /// </summary>
        ChipDataElement ParseChipDataElement(FormData fd)
        {
            try
            {
                if (fd.Name == null)
                    return null;
                
                if (!fd.Name.StartsWith(FpeVar_EmvTagPrefix))
                    return null;

                int tagId = ParseTagId(fd.Name, EmvTagPrefixLen);
                // Remapping happens before the zero check, so in E2EE mode tags that GetE2EETag
                // maps to 0 are skipped.
                if (e2ee_mode)
                    tagId = GetE2EETag(tagId);
                if (tagId <= 0)
                    return null;

                switch (tagId)
                {
                    // text
                    case MsrLib.ChipTags.ApplicationLabel:
                    case MsrLib.ChipTags.CardholderName:
                    case MsrLib.ChipTags.ApplicationPreferredName:
                        return ChipDataElement.CreateText(tagId, fd.Value);

                    // hex
                    default:
                        return ChipDataElement.CreateBcd(tagId, fd.Value);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing tag element '" + fd.Name + "': " + e.Message, e);
            }
        }

        /// <summary>
        /// Decodes the hex string and deserializes elements back to back until the stream is
        /// exhausted. These elements are added as read, with no GetE2EETag remapping.
        /// </summary>
        void ParseBlob(string blob)
        {
            byte[] bytes = HexUtil.HexToBytes(blob);
            var ms = new System.IO.MemoryStream(bytes, false);
            while (ms.Position < ms.Length)
            {
                ChipDataElement cde = ChipDataElement.DeserializeFrom(ms);
                AddChipDataElement(cde);
            }
        }

        /// <summary>
        /// Null is ignored, so callers can pass ParseChipDataElement's result straight in.
        /// </summary>
        void AddChipDataElement(ChipDataElement el)
        {
            if (el != null)
            {
                cdeMap[el.TagId] = el;
                cdeList.Add(el);
            }
        }

        /// <summary>
        /// Builds a fresh cdeList and cdeMap sized to the field count, replacing any earlier parse.
        /// Elements keep the order of the fields, and a blob's contents are inserted at the blob's
        /// position.
        /// </summary>
        void ParseTags(PosPortalMessageData tagData)
        {
            string e2eEncType = tagData.Items[FpeVar_e2eEncType];
            // A missing field or the value "0" means no end-to-end encryption.
            e2ee_mode = (e2eEncType != null && e2eEncType != e2eEncType_none);

            FormData[] tags = tagData.RawData;
            cdeList = new List<ChipDataElement>(tags.Length);
            cdeMap = new Dictionary<int, ChipDataElement>(tags.Length);

            for (int i = 0; i < tags.Length; i++)
            {
                FormData fd = tags[i];

                if (fd.Name == FpeVar_EmvTagBlob)
                {
                    ParseBlob(fd.Value);
                    continue;
                }

                ChipDataElement el = ParseChipDataElement(fd);
                AddChipDataElement(el);
            }
        }
        #endregion

        #region Public Methods 2

        /// <summary>
        /// Adds only elements whose tag id is not already present, so parsed values win over
        /// inherited ones. cdeMap and cdeList are created only by ParseTags, so this must be called
        /// after a parse.
        /// </summary>
        public void InheritChipData(IEnumerable<ChipDataElement> inheritedElements)
        {
            foreach (ChipDataElement el in inheritedElements)
            {
                if (!cdeMap.ContainsKey(el.TagId))
                {
                    cdeMap[el.TagId] = el;
                    cdeList.Add(el);
                }
            }
        }

        #endregion
        #region Static Entry Points

        public bool ParseTagDataMessage(PosPortalMessageData ppmd)
        {
            ParseTags(ppmd);
            // True only when at least one element came out of the message.
            return cdeList != null && cdeList.Count > 0;
        }

        /// <summary>
        /// Returns null instead of a parser when the message yields no elements.
        /// </summary>
        public static FpeChipDataParser ParseChipData(IMsrLogger logger, PosPortalMessageData ppmd)
        {
            FpeChipDataParser cdp = new FpeChipDataParser(logger);
            if (cdp.ParseTagDataMessage(ppmd))
                return cdp;
            return null;
        }

        #endregion
    }
}
