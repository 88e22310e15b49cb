/*
 * Builds the StandardStructCodec for Pos, which RequestMessageCodec nests as pos. It registers 21
 * plain members, none with a nested codec or array. They cover register number, entry mode, the
 * track fields and their variants, chip data, fallback reason and signature data.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class PosCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.Pos> Instance;

        static PosCodec()
        {
            StandardStructCodec<Freeway.Clients.SoapWebReference.Pos> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.Pos>();
            codec.AddField("registerNumber", "registerNumber");
            codec.AddField("entryMode", "entryMode");
            codec.AddField("track1", "track1");
            codec.AddField("track2", "track2");
            codec.AddField("track3", "track3");
            codec.AddField("trackKsn", "trackKsn");
            codec.AddField("sequenceNumber", "sequenceNumber");
            codec.AddField("cardPresent", "cardPresent");
            // track1e, track2e, track1len, track2len and tracke are each registered as separate
            // fields alongside track1 to track3.
            codec.AddField("track1e", "track1e");
            codec.AddField("track2e", "track2e");
            codec.AddField("track1len", "track1len");
            codec.AddField("track2len", "track2len");
            codec.AddField("tracke", "tracke");
            codec.AddField("encMode", "encMode");
            codec.AddField("msrType", "msrType");
            codec.AddField("paymentDate", "paymentDate");
            // chipData and issuerScriptResults are plain fields here, like every other Pos member.
            codec.AddField("chipData", "chipData");
            codec.AddField("issuerScriptResults", "issuerScriptResults");
            codec.AddField("caps", "caps");
            codec.AddField("fallbackReason", "fallbackReason");
            codec.AddField("sigData", "sigData");
        }
    }
}
