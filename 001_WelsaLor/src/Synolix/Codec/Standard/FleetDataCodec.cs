/*
 * Builds the StandardStructCodec for FleetData, which RequestMessageCodec nests under fleetData.
 * All 27 members are registered with plain AddField, with no nested codec or array, and each name
 * is passed twice.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class FleetDataCodec
    {
        /// <summary>
        /// Readonly, so only the static constructor can assign it, and callers share this one codec
        /// instead of building their own.
        /// </summary>
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.FleetData> Instance;

        static FleetDataCodec()
        {
            // The codec is created and published through Instance in one statement, before the
            // field list below is registered.
            StandardStructCodec<Freeway.Clients.SoapWebReference.FleetData> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.FleetData>();
            codec.AddField("userId", "userId");
            codec.AddField("vehicleId", "vehicleId");
            codec.AddField("vehicleTag", "vehicleTag");
            codec.AddField("driverId", "driverId");
            codec.AddField("odo", "odo");
            codec.AddField("dlNum", "dlNum");
            codec.AddField("dlState", "dlState");
            codec.AddField("dlName", "dlName");
            codec.AddField("poNumber", "poNumber");
            codec.AddField("invoiceNum", "invoiceNum");
            codec.AddField("tripNum", "tripNum");
            codec.AddField("unitNum", "unitNum");
            codec.AddField("trailerHours", "trailerHours");
            codec.AddField("dob", "dob");
            codec.AddField("zip", "zip");
            codec.AddField("misc1", "misc1");
            codec.AddField("misc2", "misc2");
            // Fields are registered in the listed sequence, and a new member needs its own
            // AddField call with its name.
            codec.AddField("cashBack", "cashBack");
            codec.AddField("jobNum", "jobNum");
            codec.AddField("maintId", "maintId");
            codec.AddField("dept", "dept");
            codec.AddField("vin", "vin");
            codec.AddField("tractorNum", "tractorNum");
            codec.AddField("hubo", "hubo");
            codec.AddField("trailerNum", "trailerNum");
            codec.AddField("custom1", "custom1");
            codec.AddField("custom2", "custom2");
        }
    }
}
