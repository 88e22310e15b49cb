/*
 * Produces a gzip stream (RFC 1952) over raw deflate. The constructor writes the header with an
 * optional name and comment. Write feeds each uncompressed chunk to a CRC-32 before compressing
 * it, and Finish appends the CRC-and-size trailer once. _overhead counts header, name, comment and
 * trailer bytes, so TotalOut gives the full gzip size.
 */
namespace WelsaLor.Logging
{
    using System;
    using System.IO;
    using System.Text;

    using ICSharpCode.SharpZipLib.GZip;
    using ICSharpCode.SharpZipLib.Zip.Compression;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
    using ICSharpCode.SharpZipLib.Checksum;

    public class MyGZipOutputStream : DeflaterOutputStream
    {
        /// <summary>
        /// These are header flag bits; only the text, name and comment bits are ever set.
        /// </summary>
        [Flags]
        private enum FLG : byte
        {
            LooksLikeText   = 0x01,
            FileHeaderCrc   = 0x02,
            HasExtraData    = 0x04,
            HasFilename     = 0x08,
            HasComment      = 0x10,
        }

        /// <summary>
        /// The extra-flags byte is 2 for the strongest deflate level and 4 for the fastest.
        /// </summary>
        [Flags]
        private enum XFLG : byte
        {
            MaxCompression = 0x02,
            MinCompression = 0x04,
        }

        private const byte Magic1 = 0x1F;
        private const byte Magic2 = 0x8B;
        private const byte CompressionMode_Deflate = 8;

        private bool _ownsStream;
        private bool _finished;
        private Stream _baseStream;
        private int _overhead = 0;
        /// <summary>
        /// It runs over the uncompressed input, as the gzip trailer requires.
        /// </summary>
        private Crc32 crc32;

        public Stream BaseStream
        {
            get { return _baseStream; }
        }

        /// <summary>
        /// Supplies the OS byte when the caller passes AutoDetect; any platform other than Unix and
        /// macOS is reported as NTFS.
        /// </summary>
        private static GZipOS GetGZipOS()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.MacOSX:
                    return GZipOS.Macintosh;
                case PlatformID.Unix:
                    return GZipOS.Unix;
                default:
                    return GZipOS.NTFS;
            }
        }

        /// <summary>
        /// Passing true to Deflater gives raw deflate output without a zlib header or checksum,
        /// because the gzip header and trailer written here take their place.
        /// </summary>
        public MyGZipOutputStream(Stream baseOutputStream, bool ownsStream, int level, DateTime? modifyTime, bool textFlag, GZipOS ostype, string filename, Encoding filenameEncoding, string comment, Encoding commentEncoding)
            : base(baseOutputStream, new Deflater(level, true))
        {
            _ownsStream = ownsStream;
            _baseStream = baseOutputStream;

            crc32 = new Crc32();

            if (ostype == GZipOS.AutoDetect)
                ostype = GetGZipOS();
            if (filenameEncoding == null)
                filenameEncoding = Encoding.GetEncoding("iso-8859-1");
            if (commentEncoding == null)
                commentEncoding = filenameEncoding;

            byte[] filenameBytes = null, commentBytes = null;
            FLG FLG = 0;
            XFLG XFLG = 0;
            if (textFlag) FLG |= FLG.LooksLikeText;
            // Levels 1 and below mark fastest, 9 and above mark strongest, and levels in between
            // leave the byte 0.
            if (level <= 1)
            {
                XFLG = XFLG.MinCompression;
            }
            else if (level >= 9)
            {
                XFLG = XFLG.MaxCompression;
            }
            int count;

            if (!string.IsNullOrEmpty(filename))
            {
                if (filename.IndexOf('\0') >= 0)
                    throw new ArgumentException("The provided filename contains embedded NUL characters.", "filename");
                count = filenameEncoding.GetByteCount(filename);
                // The extra byte stays 0 and becomes the terminator gzip expects after the name. A
                // 0 found before position count means the encoding put a NUL inside the name,
                // which would cut it short, so that throws.
                filenameBytes = new byte[count + 1];
                filenameEncoding.GetBytes(filename, 0, filename.Length, filenameBytes, 0);
                if (Array.IndexOf(filenameBytes, (byte)0) < count)
                    throw new InvalidOperationException(string.Format("The encoding {0} produces embedded 0x00 bytes.", filenameEncoding.EncodingName));
                FLG |= FLG.HasFilename;
            }
            if (!string.IsNullOrEmpty(comment))
            {
                if (comment.IndexOf('\0') >= 0)
                    throw new ArgumentException("The provided comment contains embedded NUL characters.", "comment");
                count = commentEncoding.GetByteCount(comment);
                commentBytes = new byte[count + 1];
                commentEncoding.GetBytes(comment, 0, comment.Length, commentBytes, 0);
                if (Array.IndexOf(commentBytes, (byte)0) < count)
                    throw new InvalidOperationException(string.Format("The encoding {0} produces embedded 0x00 bytes.", commentEncoding.EncodingName));
                FLG |= FLG.HasComment;
            }

            int mtime;

            // A missing time is stored as 0, which gzip defines as no timestamp. Otherwise the
            // value is whole UTC seconds since the Unix epoch, so one day after the epoch gives
            // 86400.
            if (!modifyTime.HasValue)
            {
                mtime = 0;
            }
            else
            {
                var dt1 = modifyTime.Value.ToUniversalTime();
                var dt2 = new DateTime(1970, 1, 1, 0,0,0, DateTimeKind.Utc);

                mtime = (int)(dt1 - dt2).TotalSeconds;
            }

            // The header is ten fixed bytes: the two magic bytes, method 8 for deflate, flags,
            // mtime little-endian, extra flags and OS.
            var header = new byte[]
                {
                    Magic1,
                    Magic2,
                    CompressionMode_Deflate,
                    (byte)FLG,
                    (byte)mtime,
                    (byte)(mtime >> 8),
                    (byte)(mtime >> 16),
                    (byte)(mtime >> 24),
                    (byte)XFLG,
                    (byte)ostype
                };

            baseOutputStream.Write(header, 0, header.Length);
            _overhead = header.Length;

            // The name comes before the comment, the order gzip requires when both flags are set.
            if (filenameBytes != null)
            {
                baseOutputStream.Write(filenameBytes, 0, filenameBytes.Length);
                _overhead += filenameBytes.Length;
            }
            if (commentBytes != null)
            {
                baseOutputStream.Write(commentBytes, 0, commentBytes.Length);
                _overhead += commentBytes.Length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            crc32.Update(new ArraySegment<byte>(buffer, offset, count));
            base.Write(buffer, offset, count);
        }

        /// <summary>
        /// Finish runs before the base close so the trailer is written while the underlying stream
        /// is still open. The stream is closed here only when ownsStream was true.
        /// </summary>
        public override void Close()
        {
            Finish();
            base.Close();
            if (_ownsStream)
            {
                _baseStream.Close();
            }
        }

        /// <summary>
        /// DataIn counts uncompressed bytes taken in; DataOut counts deflate bytes alone.
        /// </summary>
        public long DataIn { get { return deflater_.TotalIn; } }
        public long DataOut { get { return deflater_.TotalOut; } }
        public long TotalOut { get { return DataOut + _overhead; } }

        /// <summary>
        /// The trailer holds the CRC and the input size modulo 2^32, both little-endian. It is
        /// written once, though the base stream's Close calls this again.
        /// </summary>
        public override void Finish()
        {
            if (_finished)
                return;
            _finished = true;
            // Flushes the remaining compressed data so the trailer follows the last deflate block.
            base.Finish();

            var dataSize = (int)deflater_.TotalIn;
            var checksum = (int)(crc32.Value & 0xFFFFFFFFL);

            var trailer = new byte[]
                {
                    (byte)(checksum),
                    (byte)(checksum >> 8),
                    (byte)(checksum >> 16),
                    (byte)(checksum >> 24),
                    (byte)(dataSize),
                    (byte)(dataSize >> 8),
                    (byte)(dataSize >> 16),
                    (byte)(dataSize >> 24)
                };

            _baseStream.Write(trailer, 0, trailer.Length);
            _overhead += trailer.Length;
        }
    }
}
