/*
 * Builds the StandardStructCodec for MerchantDefinedData from a formatId followed by twenty
 * numbered members, field1 to field20. Each is registered as its own plain field rather than as an
 * array. RequestMessageCodec nests this codec under merchantDefinedData.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class MerchantDefinedDataCodec
    {
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.MerchantDefinedData> Instance;

        static MerchantDefinedDataCodec()
        {
            // Instance and the local codec are one object, published before the fields are added.
            StandardStructCodec<Freeway.Clients.SoapWebReference.MerchantDefinedData> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.MerchantDefinedData>();
            codec.AddField("formatId", "formatId");
            // The numbered fields are added in ascending order, 1 through 20, with the same name
            // passed twice, and a new slot needs its own AddField call here.
            codec.AddField("field1", "field1");
            codec.AddField("field2", "field2");
            codec.AddField("field3", "field3");
            codec.AddField("field4", "field4");
            codec.AddField("field5", "field5");
            codec.AddField("field6", "field6");
            codec.AddField("field7", "field7");
            codec.AddField("field8", "field8");
            codec.AddField("field9", "field9");
            codec.AddField("field10", "field10");
            codec.AddField("field11", "field11");
            codec.AddField("field12", "field12");
            codec.AddField("field13", "field13");
            codec.AddField("field14", "field14");
            codec.AddField("field15", "field15");
            codec.AddField("field16", "field16");
            codec.AddField("field17", "field17");
            codec.AddField("field18", "field18");
            codec.AddField("field19", "field19");
            codec.AddField("field20", "field20");
        }
    }
}
