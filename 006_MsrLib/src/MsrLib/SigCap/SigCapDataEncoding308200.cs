using System;

namespace MsrLib.SigCap {
    /// <summary>
    /// The "sde308200" signature format: the bytes 0x30 0x82, the point count as a big-endian
    /// UInt16, then four bytes per point, X and Y as big-endian Int16; a pen-up is (-1, -1).
    /// </summary>
    public sealed class SigCapDataEncoding308200 : SigCapDataEncoding {
        private const int HeaderLength = 4;

        protected override byte[] EncodePoints(SigCapPoint[] points) {
            if (points.Length > UInt16.MaxValue) {
                throw new ArgumentException("Too many signature points: " + points.Length, "points");
            }
            byte[] bytes = new byte[HeaderLength + points.Length * 4];
            bytes[0] = 0x30;
            bytes[1] = 0x82;
            bytes[2] = (byte)(points.Length >> 8);
            bytes[3] = (byte)points.Length;
            for (int i = 0; i < points.Length; i++) {
                int pos = HeaderLength + i * 4;
                bytes[pos] = (byte)(points[i].X >> 8);
                bytes[pos + 1] = (byte)points[i].X;
                bytes[pos + 2] = (byte)(points[i].Y >> 8);
                bytes[pos + 3] = (byte)points[i].Y;
            }
            return bytes;
        }

        protected override SigCapPoint[] DecodePoints(byte[] bytes) {
            if (bytes.Length < HeaderLength || bytes[0] != 0x30 || bytes[1] != 0x82) {
                throw new FormatException("Not sde308200 signature data");
            }
            int count = bytes[2] << 8 | bytes[3];
            if (bytes.Length < HeaderLength + count * 4) {
                throw new FormatException("Signature data is truncated");
            }
            SigCapPoint[] points = new SigCapPoint[count];
            for (int i = 0; i < count; i++) {
                int pos = HeaderLength + i * 4;
                points[i] = new SigCapPoint((short)(bytes[pos] << 8 | bytes[pos + 1]), (short)(bytes[pos + 2] << 8 | bytes[pos + 3]));
            }
            return points;
        }
    }
} //- MsrLib.SigCap
