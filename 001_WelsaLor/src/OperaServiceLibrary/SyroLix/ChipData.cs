using System;
using System.Collections.Generic;
using System.IO;
using MsrLib;

namespace OperaServiceLibrary.SyroLix
{
    /// <summary>
    /// ChipData is the chip card data as read from the EMV card reader via the P400. This is a
    /// TLV ("Tag, Length, Value") database structure, where each element has a tag ID, a length
    /// and a value. This structure encapsulates the logic of how that data is laid out in bytes.
    /// </summary>
    [Serializable]
    public sealed class ChipData: ICollection<ChipDataElement>
    {
        private ChipDataElement[] _elements;

        /// <summary>
        /// Gets the ChipData as a byte array, similar to the original form this data is sent
        /// to the P400 device in.
        /// </summary>
        /// <returns>
        /// The serialized byte array.
        /// </returns>
        public byte[] Serialize()
        {
            return Serialize(null);
        }

        /// <summary>
        /// Gets ChipData as a byte array. If includeFilter is specified, only elements
        /// where the include filter returns true will be serialized.
        /// </summary>
        /// <param name="includeFilter">Filter function for including elements</param>
        /// <returns>Serialized bytes</returns>
        internal byte[] Serialize(Predicate<ChipDataElement> includeFilter)
        {
            // Two placeholder bytes hold the place of the length prefix. They are filled in after
            // the body is written, because the body's size is only known then.
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0);
            ms.WriteByte(0);

            foreach (ChipDataElement e in _elements)
            {
                if (includeFilter != null && !includeFilter(e))
                    continue;

                e.SerializeTo(ms);
            }
            byte[] data = ms.ToArray();
            // The prefix counts only the element bytes, not its own two bytes.
            int length = data.Length - 2;
            // Returns null rather than a bare prefix when nothing was written, either because
            // there are no elements or because the filter excluded them all.
            if (length == 0)
                return null;

            // The length is written big-endian, high byte first. For example, a 300-byte body
            // gives the prefix 0x01 0x2C. Only the low 16 bits are kept, so a body over 65535
            // bytes does not fit.
            data[0] = (byte)((length >> 8) & 0xFF);
            data[1] = (byte)((length) & 0xFF);
            return data;
        }

        /// <summary>
        /// Gets ChipData as a byte array in its raw format. USUALLY you want Serialize(), which is
        /// the version of serialization used by the P400 device.
        /// </summary>
        /// <returns>The serialized byte array.</returns>
        public byte[] SerializeTLV()
        {
            // This writes no length prefix and ignores no element. An empty collection gives an
            // empty array here, where Serialize() gives null.
            MemoryStream ms = new MemoryStream();
            foreach (ChipDataElement e in _elements)
            {
                e.SerializeTo(ms);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Instantiates an empty ChipData
        /// </summary>
        public ChipData()
        {
            _elements = new ChipDataElement[0];
        }

        /// <summary>
        /// Instantiates a ChipData with the given elements.
        /// </summary>
        /// <param name="elements"></param>
        public ChipData(IEnumerable<ChipDataElement> elements)
        {
            // An array passed in is kept as is, not copied, so later changes the caller makes to
            // that array show through this collection. Any other sequence is copied into a new
            // array.
            if (elements is ChipDataElement[])
                _elements = (ChipDataElement[])elements;
            else
                _elements = new List<ChipDataElement>(elements).ToArray();
        }

        /// <summary>
        /// Instantiates a ChipData from serialized data.
        /// </summary>
        /// <param name="serializedData">The raw serialized data read from the P400 device.</param>
        public ChipData(byte[] serializedData)
            : this(serializedData, true)
        {
        }

        /// <summary>
        /// Instantiates a ChipData from serialized data.
        /// </summary>
        /// <param name="serializedData">The serialized data</param>
        /// <param name="hasLengthPrefix">
        /// If true, the first two bytes of the data will be taken to indicate
        /// the length of the object in bytes, and will be consumed. If false, the length of the
        /// serializedData array will be assumed to be the length of the object in bytes.
        /// </param>
        public ChipData(byte[] serializedData, bool hasLengthPrefix)
        {
            MemoryStream ms = new MemoryStream(serializedData, false);

            int length;
            // The prefix is read as two big-endian bytes, matching the layout Serialize() writes.
            if (hasLengthPrefix)
            {
                length = ms.ReadByte();
                length = (length << 8) | ms.ReadByte();
            }
            else
            {
                length = serializedData.Length;
            }

            List<ChipDataElement> elements = new List<ChipDataElement>();

            // Elements are read until the declared length or the end of the stream is reached.
            // Every byte up to that point must therefore belong to a complete element.
            long end = hasLengthPrefix ? 2L + length : length;
            while (ms.Position < ms.Length && ms.Position < end)
            {
                elements.Add(ChipDataElement.DeserializeFrom(ms));
            }

            _elements = elements.ToArray();
        }

        /// <summary>
        /// This is shared by the mutating ICollection members so that each one fails with the same
        /// NotSupportedException.
        /// </summary>
        private void ReadOnly()
        {
            throw new NotSupportedException("This collection is read-only.");
        }
        /// <summary>
        /// Add, Clear and Remove are implemented explicitly, so they can only be reached through
        /// ICollection&lt;ChipDataElement&gt;. Each one throws.
        /// </summary>
        void ICollection<ChipDataElement>.Add(ChipDataElement item)
        {
            ReadOnly();
        }
        void ICollection<ChipDataElement>.Clear()
        {
            ReadOnly();
        }
        public bool Contains(ChipDataElement item)
        {
            // Matching uses the element's Equals through Array.IndexOf, not a comparison of tag
            // IDs.
            return Array.IndexOf(_elements, item) >= 0;
        }
        public void CopyTo(ChipDataElement[] array, int arrayIndex)
        {
            // This copies element references, so both arrays share the same ChipDataElement
            // objects.
            _elements.CopyTo(array, arrayIndex);
        }
        public int Count
        {
            get { return _elements.Length; }
        }
        /// <summary>
        /// This always reports true, consistent with the mutating members throwing.
        /// </summary>
        bool ICollection<ChipDataElement>.IsReadOnly
        {
            get { return true; }
        }
        bool ICollection<ChipDataElement>.Remove(ChipDataElement item)
        {
            ReadOnly();
            return false;
        }
        public IEnumerator<ChipDataElement> GetEnumerator()
        {
            // The cast is needed because an array's public GetEnumerator is the non-generic one.
            return ((IEnumerable<ChipDataElement>)_elements).GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Finds the ChipDataElement for a tag ID, if it exists. Returns null otherwise. Note that this
        /// just returns the element in the collection - call its Value, PrintableValue, or StringValue
        /// property to get the value of that tag/length/value.
        /// </summary>
        /// <param name="tagId"></param>
        /// <returns></returns>
        public ChipDataElement FindByTagId(int tagId)
        {
            // This is a linear scan that returns the first match. If a tag appears more than once,
            // the later occurrences are never returned by this or the Get*Value methods.
            foreach (ChipDataElement e in _elements)
                if (e.TagId == tagId)
                    return e;
            return null;
        }

        /// <summary>
        /// Looks for the raw byte data in the collection. Returns null if the tag ID
        /// is not found.
        /// </summary>
        /// <param name="tagId"></param>
        /// <returns></returns>
        public byte[] GetRawValue(int tagId)
        {
            ChipDataElement element = FindByTagId(tagId);
            // A missing tag yields null, not an exception. Callers must not treat null as an empty
            // value.
            if (element == null)
                return null;
            return element.Value;
        }

        /// <summary>
        /// Looks for the value of a tag, returning it as a string, or null if the
        /// tag can't be found.
        /// </summary>
        /// <param name="tagId"></param>
        /// <returns></returns>
        public string GetPrintableValue(int tagId)
        {
            ChipDataElement element = FindByTagId(tagId);
            if (element == null)
                return null;
            return element.PrintableValue;
        }


        /// <summary>
        /// Looks for the value of a tag, returning it as a std CLR string, or null if the
        /// tag can't be found.
        /// </summary>
        /// <param name="tagId"></param>
        /// <returns></returns>
        public string GetStringValue(int tagId)
        {
            ChipDataElement element = FindByTagId(tagId);
            if (element == null)
                return null;
            return element.StringValue;
        }

        /// <summary>
        /// The value of a tag as the given formatter prints it, or null if the tag can't be found.
        /// </summary>
        public string GetStringValue(int tagId, IChipDataElementFormatter formatter)
        {
            ChipDataElement element = FindByTagId(tagId);
            if (element == null)
                return null;
            return formatter.GetStringValue(element);
        }

        /// <summary>
        /// Looks for the numeric value of an element with the given tag ID. Throws
        /// an exception if freeway does not have knowledge of the tag and the
        /// tag has a TagValueType of any value other than "Numeric".
        /// </summary>
        public int? GetNumericValue(int tagId)
        {
            ChipDataElement element = FindByTagId(tagId);
            // A missing tag yields null before any tag lookup, so the exception described above
            // only arises when the tag is present.
            if (element == null)
                return null;

            ChipTagInfo info = element.GetTagInfo(true);
            return info.GetNumericValue(element);
        }

        /// <summary>
        /// Looks for the numeric value of an element with the given tag ID. Throws
        /// an exception if freeway does not have knowledge of the tag and the
        /// tag has a TagValueType of any value other than "Numeric".
        /// </summary>
        public decimal? GetNumericValue(int tagId, int exponent)
        {
            ChipDataElement element = FindByTagId(tagId);
            if (element == null)
                return null;

            ChipTagInfo info = element.GetTagInfo(true);
            return info.GetNumericValue(element, exponent);
        }

        /// <summary>
        /// The indexer takes a tag ID, not a position. It returns null when the tag is absent
        /// instead of throwing.
        /// </summary>
        public ChipDataElement this[int tagId]
        {
            get { return FindByTagId(tagId); }
        }
    }

}
