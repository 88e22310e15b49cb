/*
 * Non-generic base for struct codecs, so GetStructCodec can return any StandardStructCodec<T>.
 * EncodePairs turns an object into key/value strings, and DecodePairs fills an existing object
 * from them.
 */
using System.Collections.Generic;

namespace Synolix.Codec.Standard
{
    public abstract class StandardStructCodecBase
    {
        public abstract List<KeyValuePair<string, string>> EncodePairs(object obj);
        public abstract void DecodePairs(object obj, IEnumerable<KeyValuePair<string, string>> keyValues );
    }
}
