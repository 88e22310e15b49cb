/*
 * Decodes card-swipe input reports into CardSwipedEventFields, in two layouts: the 0x88 format and
 * the enhanced format. Each parser reads a little-endian total length and a header of flag and
 * length bytes. It then walks one offset through plaintext or masked tracks, optional AVS data,
 * enciphered blocks padded to the cipher block size, skipped session, hash and serial fields, and
 * finally the KSN. The flag bytes decide which fields are present, and every skip must match the
 * device layout or later reads land on the wrong bytes. Parse errors are caught, and the partly
 * filled result is returned.
 */
using System;
using System.Text;
using System.IO;
using MsrLib;

namespace SimpleMsrLib {
  /// <summary>
  /// "Level 3" parser for use with IDTech's SecureKey SRED and PCI firmware versions.
  /// This includes the big WEDGE devices.
  /// </summary>
  class IDTechSecureKeyParser {
    /// <summary>
    /// Never null: the constructor substitutes TextWriter.Null, so the parsers can log without
    /// checks.
    /// </summary>
    readonly TextWriter DebugWriter;

    /// <summary>
    /// Creates a new <see cref="IDTechSecureKeyParser"/> without debug output.
    /// </summary>
    public IDTechSecureKeyParser() : this(null) {
    }

    /// <summary>
    /// Creates a new <see cref="IDTechSecureKeyParser"/>.
    /// </summary>
    /// <param name="debugOutput">Optional debug output target.</param>
    public IDTechSecureKeyParser(TextWriter debugOutput) {
      DebugWriter = debugOutput ?? TextWriter.Null;
    }

    /// <summary>
    /// Decodes count bytes as ASCII and moves idx past them. A count of 0 returns null without
    /// moving idx, which the parsers treat as an absent track.
    /// </summary>
    static string ReadString(byte[] buffer, ref int idx, int count) {
      if (count == 0)
        return null;
      int start = idx;
      idx += count;
      return Encoding.ASCII.GetString(buffer, start, count);
    }

    /// <summary>
    /// Same contract as ReadString, but the bytes come back through HexUtil.HexFromBytes; it is
    /// used for enciphered blocks and the KSN.
    /// </summary>
    static string ReadBytes(byte[] buffer, ref int idx, int count) {
      if (count == 0)
        return null;
      int start = idx;
      idx += count;
      return HexUtil.HexFromBytes(buffer, start, count);
    }

    /// <summary>
    /// Rounds plainsize up to a multiple of blocksize, which must be a power of two for the mask to
    /// work. For example 37 with block 8 gives (37+7)&amp;~7 = 40, and with block 16 gives 48. Zero
    /// stays 0 and exact multiples are unchanged.
    /// </summary>
    private static int GetPaddedSize(int plainsize, int blocksize) {
      --blocksize;
      return (plainsize + blocksize) & ~blocksize;
    }

    /// <summary>
    /// Walks length bytes of elements, each an id byte, a length byte and that many ASCII bytes.
    /// Ids 0x30 and 0x31 fill AvsZip and AvsStreet; other ids are only logged. A length of 0 reads
    /// nothing. A header or body that overruns length throws, the calling parser catches it, and
    /// the fields set so far are kept.
    /// </summary>
    void ReadAvsBlock(byte[] data, ref int offset, int length, CardSwipedEventFields args) {
      while (length > 0) {
        int elmStart = offset;

        // Do we have header space?
        if (length < 2)
          throw new InvalidOperationException("AVS block: Too few bytes left in buffer reading element header!");

        int elmId = data[offset++];
        int elmDatasize = data[offset++];
        length -= 2;

        // Can we read that many bytes?
        if (length < elmDatasize)
          throw new InvalidOperationException(string.Format(
            "AVS block: element {0} has len={1} but only {2} bytes left in buffer!",
            elmId, elmDatasize, length));

        // Read datafield
        string elmData = ReadString(data, ref offset, elmDatasize);
        DebugWriter.WriteLine("[@{0:x4}] Field {1} [len={2}]: {3}", elmStart, elmId, elmDatasize, elmData);

        length -= elmDatasize;

        // Group into fields
        switch (elmId) {
          case 0x30: // ZIP element
            args.AvsZip = elmData;
            break;
          case 0x31: // street element
            args.AvsStreet = elmData;
            break;
        } // end switch (elm_id)
      } // end while (remaining length > 0)
    }

    #region Enum declarations
    /// <summary>
    /// The parsers only log the read mask.
    /// </summary>
    [Flags]
    enum READMASK : byte {
      Read1 = 0x01,
      Read2 = 0x02,
      Read3 = 0x04,
      Sample1 = 0x08,
      Sample2 = 0x10,
      Sample3 = 0x20,
      AVSData = 0x40,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_7_0x80 = 0x80
    }

    /// <summary>
    /// Only logged; the layout is steered by EFLAGS1 and EFLAGS2.
    /// </summary>
    [Flags]
    enum PFLAGS1 : byte {
      Track1 = 0x01,
      Track2 = 0x02,
      Track3 = 0x04,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_3_0x08 = 0x08,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_4_0x10 = 0x10,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_5_0x20 = 0x20,
      AVSData = 0x40,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_7_0x80 = 0x80
    }

    /// <summary>
    /// The low nibble picks the cipher and is cast straight to EncryptionMode. CombinedMode means
    /// all enciphered tracks form one padded run.
    /// </summary>
    [Flags]
    enum EFLAGS1 : byte {
      /// <summary>
      /// Cipher mask; the cipher in use is the value of these bits
      /// (<see cref="CipherNone"/>, <see cref="CipherTDES"/>, <see cref="CipherAES"/>).
      /// </summary>
      CipherMask = 15,
      CipherNone = 0,
      CipherTDES = 1,
      CipherAES = 2,
      CombinedMode = 16,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_5_0x20 = 0x20,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_6_0x40 = 0x40,
      [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
      Reserved_7_0x80 = 0x80
    }

    /// <summary>
    /// In both formats a set Track bit marks that track's plaintext as masked and says an
    /// enciphered copy follows. The hash, SessionId and KSN bits add fixed-size trailing fields.
    /// </summary>
    [Flags]
    enum EFLAGS2 : byte {
      Track1 = 0x01,
      Track2 = 0x02,
      Track3 = 0x04,
      Track1Hash = 0x08,
      Track2Hash = 0x10,
      Track3Hash = 0x20,
      SessionId = 0x40,
      KSN = 0x80
    }

    /// <summary>
    /// Only AESMode and Sernum change parsing; the other bits are just logged.
    /// </summary>
    [Flags]
    enum ENH_FLAGS1 : byte {
      Track1 = 0x01,
      Track2 = 0x02,
      Track3 = 0x04,
      Zip = 0x08,
      AESMode = 0x10,
      Street = 0x40,
      Sernum = 0x80
    }
    #endregion
    #region Parser methods
    /// <summary>
    /// Layout: data[2..3] total length, [4] and [5] format major and minor, [6] read mask, [7..10]
    /// lengths of tracks 1 to 3 and the AVS block, [11] PFLAGS1, [12] EFLAGS1, [13] EFLAGS2, and
    /// variable data from index 14.
    /// </summary>
    public CardSwipedEventFields ParseInputReport_Level3_0x88(byte[] data) {
      DebugWriter.WriteLine("Parsing 0x88-format (SecureKey) input report");
      var res = new CardSwipedEventFields();
      try {
        // Little-endian: data[2]=0x2C and data[3]=0x01 give 300. RawData keeps that many bytes
        // plus six, starting at index 1.
        int lenTotal = data[3] * 256 + data[2];
        res.RawData = new ArraySegment<byte>(data, 1, lenTotal + 6);

        int formatMajor = data[4];
        int formatMinor = data[5];
        DebugWriter.WriteLine("Total length: {0}", lenTotal);
        DebugWriter.WriteLine("Card format: 0x{0:x2}", formatMinor);
        var readMask = (READMASK)data[6];
        DebugWriter.WriteLine("Read mask:   0x{0:x2} {1}", (byte)readMask, readMask);

        int len1 = data[7], len2 = data[8], len3 = data[9], lenAvs = data[10];
        DebugWriter.WriteLine("Lengths: T1={0} T2={1} T3={2} AVS={3}", len1, len2, len3, lenAvs);

        var eflags1 = (PFLAGS1)data[11];
        DebugWriter.WriteLine("PFLAGS1: 0x{0:x2} {1}", (byte)eflags1, eflags1);
        var eflags2 = (EFLAGS1)data[12];
        DebugWriter.WriteLine("EFLAGS1: 0x{0:x2} {1}", (byte)eflags2, eflags2);
        var eflags3 = (EFLAGS2)data[13];
        DebugWriter.WriteLine("EFLAGS2: 0x{0:x2} {1}", (byte)eflags3, eflags3);

        // Manipulated read?
        if (formatMinor == 0x05) {
          res.IsManualInput = true;
        }

        int offset = 14;
        // The cipher nibble is read here as well as in the encrypted branch, so reports with no
        // cipher still carry the nibble's value.
        res.EncryptionMode = (EncryptionMode)((int)eflags2 & 0x0F);

        // Track 1
        string track1Str = null, track2Str = null, track3Str = null;
        int o = offset;
        // Tracks follow each other in the order 1, 2, 3. A zero length leaves the track null and
        // uses up no bytes.
        track1Str = ReadString(data, ref offset, len1);
        if (track1Str != null) {
          DebugWriter.WriteLine("[@{0:x4}] Track 1 plain/mask: {1}", o, track1Str);
        }
        o = offset;
        track2Str = ReadString(data, ref offset, len2);
        if (track2Str != null) {
          DebugWriter.WriteLine("[@{0:x4}] Track 2 plain/mask: {1}", o, track2Str);
        }
        o = offset;
        track3Str = ReadString(data, ref offset, len3);
        if (track3Str != null) {
          DebugWriter.WriteLine("[@{0:x4}] Track 3 plain/mask: {1}", o, track3Str);
        }

        // AVS
        ReadAvsBlock(data, ref offset, lenAvs, res);

        // Plaintext lengths are set for every track here, including unmasked ones and absent ones
        // (0).
        res.Track1PlaintextLength = len1;
        res.Track2PlaintextLength = len2;
        res.Track3PlaintextLength = len3;

        // A set EFLAGS2 track bit sends the string to the masked field, otherwise to the clear
        // field. An absent track just assigns null.
        if (eflags3.HasFlag(EFLAGS2.Track1))
          res.Track1Masked = track1Str;
        else
          res.Track1 = track1Str;
        if (eflags3.HasFlag(EFLAGS2.Track2))
          res.Track2Masked = track2Str;
        else
          res.Track2 = track2Str;
        if (eflags3.HasFlag(EFLAGS2.Track3))
          res.Track3Masked = track3Str;
        else
          res.Track3 = track3Str;

        // Anything left will be encrypted but never "seen" by the processor
        if (eflags2 != EFLAGS1.CipherNone) {
          // Enciphered data starts right after the AVS block.
          res.Encrypted = true;
          res.EncryptionMode = (EncryptionMode)((int)eflags2 & 0x0F);
          int blocksize;
          // Only TDES (8-byte blocks) and AES (16-byte blocks) are handled. Any other nibble
          // throws, and the catch returns what was parsed so far.
          switch (res.EncryptionMode) {
            case EncryptionMode.TripleDES:
              blocksize = 8;
              break;
            case EncryptionMode.AES:
              blocksize = 16;
              break;
            default:
              throw new NotSupportedException("Not supported: Encryption mode " + res.EncryptionMode);
          }

          DebugWriter.WriteLine("Encryption mode: {0}", res.EncryptionMode);
          // Combined mode adds the plaintext lengths of the flagged tracks, plus 8 for a session
          // id, and pads once. Tracks of 37 and 20 with a session id under TDES give 65, padded to
          // 72, read as one hex string.
          if (eflags2.HasFlag(EFLAGS1.CombinedMode)) {
            // Plaintexts were combined before encipherment; no individual lengths with spaces etc
            int fullsize = 0;
            if (eflags3.HasFlag(EFLAGS2.Track1)) fullsize += len1;
            if (eflags3.HasFlag(EFLAGS2.Track2)) fullsize += len2;
            if (eflags3.HasFlag(EFLAGS2.Track3)) fullsize += len3;
            if (eflags3.HasFlag(EFLAGS2.SessionId)) fullsize += 0x08;

            int paddedlen = GetPaddedSize(fullsize, blocksize);
            DebugWriter.WriteLine("[@{0:x4}] Plaintexts were combined before encipherment; combined length = {1} ({2} after padding)",
              offset, fullsize, paddedlen);
            res.TrackBothEncrypted = ReadBytes(data, ref offset, paddedlen);
          }
          else {
            // Each flagged track is padded separately: 37 and 20 under AES take 48 and 32 bytes.
            // The session id block is skipped, not stored.
            DebugWriter.WriteLine("Plaintexts are individually enciphered (warning: possibly weaker encryption)");

            if (eflags3.HasFlag(EFLAGS2.Track1)) {
              res.Track1Encrypted = ReadBytes(data, ref offset, GetPaddedSize(len1, blocksize));
            }
            if (eflags3.HasFlag(EFLAGS2.Track2)) {
              res.Track2Encrypted = ReadBytes(data, ref offset, GetPaddedSize(len2, blocksize));
            }
            if (eflags3.HasFlag(EFLAGS2.Track3)) {
              res.Track3Encrypted = ReadBytes(data, ref offset, GetPaddedSize(len3, blocksize));
            }
            if (eflags3.HasFlag(EFLAGS2.SessionId)) {
              offset += GetPaddedSize(0x08, blocksize);
            }
          }

          // Each track hash is skipped as 0x14 (20) bytes. These skips must come before the KSN
          // read.
          if (eflags3.HasFlag(EFLAGS2.Track1Hash)) {
            DebugWriter.WriteLine("Skipping track 1 hash");
            offset += 0x14;
          }

          if (eflags3.HasFlag(EFLAGS2.Track2Hash)) {
            DebugWriter.WriteLine("Skipping track 2 hash");
            offset += 0x14;
          }

          if (eflags3.HasFlag(EFLAGS2.Track3Hash)) {
            DebugWriter.WriteLine("Skipping track 3 hash");
            offset += 0x14;
          }

          // The KSN, 10 bytes read as hex, is the last field and is read only when a cipher is
          // set.
          if (eflags3.HasFlag(EFLAGS2.KSN)) {
            int ksnOffset = offset;
            res.Ksn = ReadBytes(data, ref offset, 10);
            DebugWriter.WriteLine("[@{0:x4}] Read KSN: {1}", ksnOffset, res.Ksn);
          }
        } // end if SRED
      }
      catch {
        // eat errors for now
      }
      // After a caught failure, the result holds only the fields set before it.
      return res;
    }

    /// <summary>
    /// Parses an enhanced-format (SecureKey SRED) input report.
    /// </summary>
    /// <param name="data">Raw input report.</param>
    public CardSwipedEventFields ParseInputReport_Level3_Enhanced(byte[] data) {
      // Layout: data[2..3] total length, [4] card format, [5] read mask, [6..8] track lengths, [9]
      // ENH_FLAGS1, [10] EFLAGS2, and variable data from index 11. There is no AVS length byte and
      // no EFLAGS1.
      DebugWriter.WriteLine("Parsing enhanced-format (SecureKey SRED) input report");
      var res = new CardSwipedEventFields();
      try {
        int lenTotal = data[3] * 256 + data[2];
        res.RawData = new ArraySegment<byte>(data, 1, lenTotal + 6);

        int cardFormat = data[4];
        DebugWriter.WriteLine("Total length: {0}", lenTotal);
        DebugWriter.WriteLine("Card format: 0x{0:x2}", cardFormat);
        var readMask = (READMASK)data[5];
        DebugWriter.WriteLine("Read mask:   0x{0:x2} {1}", (byte)readMask, readMask);

        int len1 = data[6], len2 = data[7], len3 = data[8];
        DebugWriter.WriteLine("Lengths: T1={0} T2={1} T3={2}", len1, len2, len3);

        var eflags1 = (ENH_FLAGS1)data[9];
        DebugWriter.WriteLine("ENH_FLAGS1: 0x{0:x2} {1}", (byte)eflags1, eflags1);
        var eflags2 = (EFLAGS2)data[10];
        DebugWriter.WriteLine("EFLAGS2: 0x{0:x2} {1}", (byte)eflags2, eflags2);

        // Manipulated read?
        if (cardFormat == 0xC0) {
          // If we had payments with PAN entry that wasn't a swipe or keyed,
          // we'd also want this flag set.
          res.IsManualInput = true;
        }

        // Tracks start three bytes earlier than in the 0x88 format.
        int offset = 11;

        // Fetch plaintext tracks
        string track1Str = null, track2Str = null, track3Str = null;
        int o = offset;
        track1Str = ReadString(data, ref offset, len1);
        if (track1Str != null) {
          DebugWriter.WriteLine("[@{0:x4}] Track 1 plain/mask: {1}", o, track1Str);
        }
        o = offset;
        track2Str = ReadString(data, ref offset, len2);
        if (track2Str != null) {
          DebugWriter.WriteLine("[@{0:x4}] Track 2 plain/mask: {1}", o, track2Str);
        }
        o = offset;
        track3Str = ReadString(data, ref offset, len3);
        if (track3Str != null) {
          DebugWriter.WriteLine("[@{0:x4}] Track 3 plain/mask: {1}", o, track3Str);
        }

        // Set up output. These flags can stay the same.
        if (track1Str != null) {
          // Unlike the 0x88 parser, plaintext lengths are set only for masked tracks, and absent
          // tracks leave every field untouched.
          if (eflags2.HasFlag(EFLAGS2.Track1)) {
            res.Track1PlaintextLength = len1;
            res.Track1Masked = track1Str;
          }
          else {
            res.Track1 = track1Str;
          }
        }
        if (track2Str != null) {
          if (eflags2.HasFlag(EFLAGS2.Track2)) {
            res.Track2PlaintextLength = len2;
            res.Track2Masked = track2Str;
          }
          else {
            res.Track2 = track2Str;
          }
        }
        if (track3Str != null) {
          if (eflags2.HasFlag(EFLAGS2.Track3)) {
            res.Track3PlaintextLength = len3;
            res.Track3Masked = track3Str;
          }
          else {
            // With card format 0xC0, an unmasked track 3 carries AVS data. It is split on '='; a
            // part starting with '0' gives AvsZip and one starting with '1' gives AvsStreet, with
            // the leading digit dropped. So "0abc" sets AvsZip to "abc", and empty or other parts
            // are ignored.
            if (cardFormat == 0xC0) {
              // this was an AVS device read. Parse it and throw it into the appropriate keys.
              string[] parts = track3Str.Split(new[] { '=' });
              foreach (var part in parts) {
                if (part.Length == 0) continue;
                switch (part[0]) {
                  case '0':
                    res.AvsZip = part.Substring(1);
                    break;
                  case '1':
                    res.AvsStreet = part.Substring(1);
                    break;
                }
              }
            }
            else {
              res.Track3 = track3Str;
            }
          } // track3 assignment
        }

        // Here the KSN bit alone marks the report as enciphered. AESMode picks AES with 16-byte
        // blocks; otherwise TDES with 8.
        if (eflags2.HasFlag(EFLAGS2.KSN)) {
          res.Encrypted = true;
          res.EncryptionMode = eflags1.HasFlag(ENH_FLAGS1.AESMode)
            ? EncryptionMode.AES : EncryptionMode.TripleDES;
          int blocksize;
          switch (res.EncryptionMode) {
            case EncryptionMode.TripleDES:
              blocksize = 8;
              break;
            case EncryptionMode.AES:
              blocksize = 16;
              break;
            default:
              throw new NotSupportedException("Not supported: Encryption mode " + res.EncryptionMode);
          }

          DebugWriter.WriteLine("Encryption mode: {0}", res.EncryptionMode);
          // Enciphered tracks are always padded one by one in this format. Then the session id,
          // 0x14-byte hashes and a 10-byte serial number are skipped, in that order, before the
          // KSN.
          if(eflags2.HasFlag(EFLAGS2.Track1))
            res.Track1Encrypted = ReadBytes(data, ref offset, GetPaddedSize(len1, blocksize));
          if(eflags2.HasFlag(EFLAGS2.Track2))
            res.Track2Encrypted = ReadBytes(data, ref offset, GetPaddedSize(len2, blocksize));
          if(eflags2.HasFlag(EFLAGS2.Track3))
            res.Track3Encrypted = ReadBytes(data, ref offset, GetPaddedSize(len3, blocksize));
          if(eflags2.HasFlag(EFLAGS2.SessionId))
            offset += GetPaddedSize(8, blocksize);
          if (eflags2.HasFlag(EFLAGS2.Track1Hash)) {
            DebugWriter.WriteLine("Skipping track 1 hash");
            offset += 0x14;
          }
          if (eflags2.HasFlag(EFLAGS2.Track2Hash)) {
            DebugWriter.WriteLine("Skipping track 2 hash");
            offset += 0x14;
          }

          if (eflags2.HasFlag(EFLAGS2.Track3Hash)) {
            DebugWriter.WriteLine("Skipping track 3 hash");
            offset += 0x14;
          }
          if (eflags1.HasFlag(ENH_FLAGS1.Sernum)) {
            DebugWriter.WriteLine("Skipping serial number");
            offset += 10;
          }
          // This repeats the outer KSN test, so the KSN is always read in this branch.
          if (eflags2.HasFlag(EFLAGS2.KSN)) {
            int ksnOffset = offset;
            res.Ksn = ReadBytes(data, ref offset, 10);
            DebugWriter.WriteLine("[@{0:x4}] Read KSN: {1}", ksnOffset, res.Ksn);
          }
        } // end if KSN
      }
      catch (Exception ex) {
        // Unlike the 0x88 parser, a failure is logged before the partial result is returned.
        DebugWriter.WriteLine("Unhandled exception parsing SRED data: {0}", ex.ToString());
        // eat errors for now
      }

      return res;
    }

    #endregion
  }
}
