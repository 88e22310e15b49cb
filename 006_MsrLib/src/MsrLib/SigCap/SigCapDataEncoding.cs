/*
 * Base for signature-capture codecs. Encode normalizes the captured points through
 * SigCapDataNormalizer and hands them to the subclass's EncodePoints. Decode turns bytes into
 * points with DecodePoints and wraps them in a SimpleSigCapData. Both reject null input.
 */
using System;

namespace MsrLib.SigCap {
    public abstract class SigCapDataEncoding {
        protected abstract byte[] EncodePoints(SigCapPoint[] points);

        protected abstract SigCapPoint[] DecodePoints(byte[] bytes);

        public virtual byte[] Encode(ISigCapData data) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            SigCapPoint[] points = SigCapDataNormalizer.NormalizeDataPoints(data);
            return EncodePoints(points);
        }
        public virtual ISigCapData Decode(byte[] bytes) {
            if (bytes == null) {
                throw new ArgumentNullException("bytes");
            }
            SigCapPoint[] points = DecodePoints(bytes);
            return new SimpleSigCapData(points);
        }

    }

} //- MsrLib.SigCap
