/*
 * Reads and writes the field-delimited text messages exchanged with the device. FpeMessageReader
 * is a cursor over a received byte array that reads Latin-1 strings, secret strings and single
 * bytes. PosPortalMessageData.Parse uses it to split a message at FS bytes into FormData records,
 * and the constructor sorts those records into values, error fields and flags.
 * PosPortalMessageBuilder goes the other way, appending FS-separated SV, GV and FN commands after
 * a leading 'v'. Secret values are kept apart in FormData so Clear and Dispose can wipe them.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Security;

using Int64 = System.Int64;
using UInt32 = System.UInt32;
using Object = System.Object;
using InvalidOperationException = System.InvalidOperationException;

using MsrLib;
using OperaServiceLibrary.SyroLix;

namespace FpeLib {
    internal static class FpeData {
        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps each byte to one character, so string lengths
        /// equal byte counts.
        /// </summary>
        public static readonly Encoding TextEncoding = Encoding.GetEncoding(28591);
    }

    /// <summary>
    /// A struct, so a copy carries its own offset and reads through a copy do not advance the
    /// original; positions are not range-checked beyond the array access itself.
    /// </summary>
    internal struct FpeMessageReader {
        readonly byte[] _buffer;

        public FpeMessageReader(byte[] buffer) {
            this._buffer = buffer;
            this._offset = 0;
        }

        /// <summary>
        /// End counts from the buffer length, so Seek(-1, SeekOrigin.End) lands on the last byte;
        /// the new position is returned unchecked.
        /// </summary>
        public int Seek(int offset, SeekOrigin origin) {
            switch (origin) {
                case SeekOrigin.Begin:
                    _offset = offset;
                    break;
                case SeekOrigin.Current:
                    _offset += offset;
                    break;
                case SeekOrigin.End:
                    _offset = _buffer.Length + offset;
                    break;
            }
            return _offset;
        }

        /// <summary>
        /// Reads up to the next delimiter or the end and steps past the delimiter. Example:
        /// "AB\x1CCD" from 0 with FS returns "AB" and leaves the offset at 3; with no delimiter the
        /// offset ends one past the buffer, which EOF reports as true.
        /// </summary>
        public string ReadDelimitedString(byte delimiter) {
            int end = IndexOfOrEnd(delimiter);
            var ret = ReadString(end - _offset);
            _offset = end + 1;
            return ret;
        }

        public string ReadString(int num_bytes) {
            // Zero length returns empty without calling the encoding, so a zero-length read at the
            // end of the buffer does not throw.
            if (num_bytes == 0) return String.Empty;
            return ReadString(num_bytes, FpeData.TextEncoding);
        }

        public string ReadString(int num_bytes, Encoding e) {
            string ret = e.GetString(_buffer, _offset, num_bytes);
            _offset += num_bytes;
            return ret;
        }

        /// <summary>
        /// The bytes go into a SecretString instead of a string, and the cursor advances past them.
        /// </summary>
        public SecretString ReadSecretString(int num_bytes) {
            var ret = SecretString.CreateFrom(_buffer, _offset, num_bytes);
            _offset += num_bytes;
            return ret;
        }

        public bool EOF { get { return _offset >= _buffer.Length; } }

        /// <summary>
        /// Indexes relative to the cursor, not to the start of the buffer.
        /// </summary>
        public byte this[int offset] { get { return _buffer[_offset + offset]; } }
        public byte ReadByte() { return _buffer[_offset++]; }

        public void Skip(int count) {
            _offset += count;
        }

        public int CurrentPosition {
            get { return _offset; }
            set { _offset = value; }
        }

        /// <summary>
        /// Returns -1 when the byte does not occur at or after the cursor.
        /// </summary>
        public int IndexOfOrNegative(byte b) {
            return Array.IndexOf(_buffer, b, _offset);
        }

        /// <summary>
        /// Returns the buffer length when the byte is absent, so the end acts as a final delimiter.
        /// </summary>
        public int IndexOfOrEnd(byte b) {
            int o = Array.IndexOf(_buffer, b, _offset);
            return (o >= 0) ? o : _buffer.Length;
        }

        int _offset;
    }

    /// <summary>
    /// Mutable record filled field by field in Parse, then copied into the read-only FormData.
    /// </summary>
    struct FormDataBuilder {
        public FormDataType Type;
        public string Name, Value;
        public int Status;
        public SecretString SecretValue;

        public FormData ToFormData() { return new FormData(this); }
    }

    struct FormData {
        public readonly FormDataType Type;
        public readonly string Name, Value;
        public readonly SecretString SecretValue;
        public readonly int Status;

        public FormData(FormDataBuilder fdb) {
            Type = fdb.Type; Name = fdb.Name; Value = fdb.Value; Status = fdb.Status;
            SecretValue = fdb.SecretValue;
        }

        /// <summary>
        /// Wipes only the secret value; Name and Value remain.
        /// </summary>
        public void Clear() {
            if (this.SecretValue != null) this.SecretValue.Clear();
        }
    }

    internal sealed class PosPortalMessageData : IDisposable {
        const byte FS = 0x1C;

        public readonly PosPortalEventClass EventClass;
        public readonly bool HasEmvData;
        public readonly FormData[] RawData;
        public readonly NameValueCollection Items = new NameValueCollection();
        public readonly NameValueCollection AllItems = new NameValueCollection();
        public readonly List<string> ErrorFields = new List<string>();
        public readonly bool ParseError, InvalidForm;

        /// <summary>
        /// Everything before the first FS is skipped. Each field is a two-character code and a
        /// value ending at the next FS. FE, GV, FN and SV start a record, first saving the pending
        /// one if its type is known, and VN and VV fill the pending record. Example:
        /// "x\x1CGV0\x1CVNamt\x1CVV12" yields one GetVariable record with status 0x30, name "amt"
        /// and value "12".
        /// </summary>
        public static PosPortalMessageData Parse(byte[] b) {
            var mr = new FpeMessageReader(b);

            // With no FS the cursor goes to length + 1, so the loop does not run and no records
            // result.
            mr.CurrentPosition = mr.IndexOfOrEnd(FS) + 1;

            var sink = new List<FormData>();

            FormDataBuilder fd = new FormDataBuilder { Type = FormDataType.Unknown };

            while (!mr.EOF) {
                var cmd = mr.ReadString(2);
                var indexOf_FS = mr.IndexOfOrEnd(FS);
                // Computed before any status byte is read, so for GV, FN and SV the length
                // includes that byte; those cases do not use it, and the cursor moves to the FS
                // anyway.
                var val_len = indexOf_FS - mr.CurrentPosition;

                switch (cmd) {
                    case "FE":
                        if (fd.Type != FormDataType.Unknown) { sink.Add(fd.ToFormData()); fd = new FormDataBuilder(); }
                        fd.Type = FormDataType.FireEvent;
                        break;
                    case "GV":
                        if (fd.Type != FormDataType.Unknown) { sink.Add(fd.ToFormData()); fd = new FormDataBuilder(); }
                        fd.Type = FormDataType.GetVariable;
                        // GV, FN and SV carry a one-byte status right after the code.
                        fd.Status = mr.ReadByte();
                        break;
                    case "FN":
                        if (fd.Type != FormDataType.Unknown) { sink.Add(fd.ToFormData()); fd = new FormDataBuilder(); }
                        fd.Type = FormDataType.FormName;
                        fd.Status = mr.ReadByte();
                        break;
                    case "SV":
                        if (fd.Type != FormDataType.Unknown) { sink.Add(fd.ToFormData()); fd = new FormDataBuilder(); }
                        fd.Type = FormDataType.SetVariable;
                        fd.Status = mr.ReadByte();
                        break;
                    case "VN":
                        fd.Name = mr.ReadString(val_len);
                        break;
                    case "VV":
                        // Values whose name starts with "spd" are stored as SecretString and leave
                        // Value null, which keeps them out of AllItems and Items.
                        if (fd.Name.StartsWith("spd", StringComparison.Ordinal))
                            fd.SecretValue = mr.ReadSecretString(val_len);
                        else
                            fd.Value = mr.ReadString(val_len);
                        break;
                    default:
                        // An unknown code marks the pending record Unknown, so it is not saved
                        // when the next record starts or at the end.
                        fd.Type = FormDataType.Unknown;
                        break;
                }

                // Always resumes after the FS found for this field, whatever the case consumed.
                mr.CurrentPosition = indexOf_FS + 1;
            }

            // Saves the last record, which no following code flushed.
            if (fd.Type != FormDataType.Unknown) sink.Add(fd.ToFormData());

            return new PosPortalMessageData(sink.ToArray());
        }

        /// <summary>
        /// Status bytes are ASCII: 0x31 ('1') on a form name sets InvalidForm, and anything but
        /// 0x30 ('0') on a get or set adds the name to ErrorFields.
        /// </summary>
        PosPortalMessageData(FormData[] rawData) {
            this.RawData = rawData;
            foreach (var f in rawData) {
                switch (f.Type) {
                    case FormDataType.FormName:
                        if (f.Status != 0x31) continue;
                        this.InvalidForm = true;
                        break;
                    case FormDataType.FireEvent:
                        if (f.Name == "event") EventClass = PosPortalEventClass.NormalEvent;
                        else if (f.Name == "Emv.Step") EventClass = PosPortalEventClass.EmvEvent;
                        else if (f.Name.StartsWith("Emv.Tag.", StringComparison.Ordinal)) HasEmvData = true;
                        // AllItems keeps empty values and Items only non-empty ones; a repeated
                        // name replaces the earlier value in both.
                        if (f.Value == null) continue;
                        this.AllItems[f.Name] = f.Value;
                        if (f.Value.Length <= 0) continue;
                        this.Items[f.Name] = f.Value;
                        break;
                    case FormDataType.GetVariable:
                        if (f.Status != 0x30) { ErrorFields.Add(f.Name); continue; }
                        if (f.Name.StartsWith("Emv.Tag.", StringComparison.Ordinal)) HasEmvData = true;
                        if (f.Value == null) continue;
                        this.AllItems[f.Name] = f.Value;
                        if (f.Value.Length <= 0) continue;
                        this.Items[f.Name] = f.Value;
                        break;
                    case FormDataType.SetVariable:
                        if (f.Status == 0x30) continue;
                        ErrorFields.Add(f.Name);
                        break;
                    default:
                        this.ParseError = true;
                        break;
                }
            }
            // A message with no FireEvent record is classed as VReply; only FireEvent records set
            // EventClass otherwise.
            if (!Array.Exists(rawData, f => f.Type == FormDataType.FireEvent))
                EventClass = PosPortalEventClass.VReply;
        }

        /// <summary>
        /// Looks only in Items, so a name present with an empty value reports false.
        /// </summary>
        public bool TryGetValue(string key, out string value) {
            value = this.Items[key];
            return value != null;
        }

        public void Clear() {
            foreach (var f in RawData) f.Clear();
        }

        #region IDisposable Members

        /// <summary>
        /// Disposal only wipes secret values; the collections stay filled.
        /// </summary>
        public void Dispose() { Clear(); }

        #endregion

    }

    /// <summary>
    /// Each command appended starts with FS and a two-letter code, and its name and value follow
    /// their own FS with VN or VV markers.
    /// </summary>
    internal struct PosPortalMessageBuilder {
        static readonly byte[] GV = { (byte)'G', (byte)'V' };
        static readonly byte[] SV = { (byte)'S', (byte)'V' };
        static readonly byte[] VN = { (byte)'V', (byte)'N' };
        static readonly byte[] VV = { (byte)'V', (byte)'V' };
        static readonly byte[] FN = { (byte)'F', (byte)'N' };
        static readonly byte[] EMV_Tag_ = { (byte)'E', (byte)'M', (byte)'V', (byte)'.', (byte)'T', (byte)'a', (byte)'g', (byte)'.' };
        const byte FS = 0x1C;

        readonly ByteArrayBuilder _bab;

        /// <summary>
        /// tagId is written as given after "EMV.Tag.", the same form WriteIssuerScriptTag uses with
        /// "EQ12".
        /// </summary>
        public PosPortalMessageBuilder SetEmvEQTag(string tagId, string value) {
            _bab.Append(FS).Append(SV).Append(FS).Append(VN).Append(EMV_Tag_).Append(tagId)
                .Append(FS).Append(VV).Append(value);
            return this;
        }

        /// <summary>
        /// value is sent as hex text of its Latin-1 bytes, e.g. "AB" becomes the hex of 0x41 0x42.
        /// AppendHex gets width 4 for tag ids from 0x100 up and 2 below, e.g. 0x9F02 and 0x5A.
        /// </summary>
        public PosPortalMessageBuilder SetEmvTag(int tagId, string value) {
            var hexTag = FpeData.TextEncoding.GetBytes(value);
            value = MsrLib.HexUtil.HexFromBytes(hexTag);
            _bab.Append(FS).Append(SV).Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tagId, tagId >= 0x100 ? 4 : 2)
                .Append(FS).Append(VV).Append(value);
            return this;
        }

        /// <summary>
        /// The numeric value is appended in decimal through AppendDec with the given size.
        /// </summary>
        public PosPortalMessageBuilder SetEmvTag(int tagId, Int64 value, int size) {
            _bab.Append(FS).Append(SV).Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tagId, tagId >= 0x100 ? 4 : 2)
                .Append(FS).Append(VV).AppendDec(value, size);
            return this;
        }

        public PosPortalMessageBuilder SetEmvTag(int tagId, int value, int size) {
            _bab.Append(FS).Append(SV).Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tagId, tagId >= 0x100 ? 4 : 2)
                .Append(FS).Append(VV).AppendDec(value, size);
            return this;
        }

        public PosPortalMessageBuilder SetVariable(string name, string value) {
            _bab.Append(FS).Append(SV).Append(FS).Append(VN).Append(name).Append(FS).Append(VV).Append(value);
            return this;
        }

        /// <summary>
        /// Only the name is sent; no value field follows.
        /// </summary>
        public PosPortalMessageBuilder GetVariable(string name) {
            _bab.Append(FS).Append("GV").Append(FS).Append("VN").Append(name);
            return this;
        }

        public PosPortalMessageBuilder GotoScreen(string name) {
            _bab.Append(FS).Append("FN").Append(name);
            return this;
        }

        /// <summary>
        /// Every message built here starts with the byte 'v' before the first FS.
        /// </summary>
        public static PosPortalMessageBuilder Create() {
            var bab = new ByteArrayBuilder(FpeData.TextEncoding);
            bab.Append('v');
            return new PosPortalMessageBuilder(bab);
        }

        public PosPortalMessageBuilder(ByteArrayBuilder bab) {
            this._bab = bab;
        }

        public byte[] ToByteArray() {
            return _bab.ToByteArray();
        }

        /// <summary>
        /// Sends the whole TLV encoding of the element as hex under the fixed name EMV.Tag.EQ12,
        /// not just its value.
        /// </summary>
        public void WriteIssuerScriptTag(ChipDataElement cde) {
            _bab.Append(FS).Append(SV)
                .Append(FS).Append(VN).Append(EMV_Tag_).Append("EQ12")
                .Append(FS).Append(VV).AppendHex(cde.SerializeTLV());
        }

        /// <summary>
        /// Null elements are ignored, and tags 0x71 and 0x72 take the issuer script path; tag
        /// 0x8A's value is appended as is and every other value as hex.
        /// </summary>
        public void WriteEmvTag(ChipDataElement cde) {
            if (cde == null) return;
            if (cde.TagId == 0x71 || cde.TagId == 0x72) { WriteIssuerScriptTag(cde); return; }
            var tid = cde.TagId;
            var val = cde.Value;
            _bab.Append(FS).Append(SV)
                .Append(FS).Append(VN).Append(EMV_Tag_).AppendHex(tid, tid >= 0x100 ? 4 : 2)
                .Append(FS).Append(VV);
            if (tid == 0x8A) {
                _bab.Append(val);
            } else {
                _bab.AppendHex(val);
            }
        }
    }
}
