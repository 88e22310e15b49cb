/*
 * Builds one shared StandardStructCodec for AdminService the first time the class is used and
 * registers three fields on it: serviceType, termCaps and run. Each call passes the same text for
 * both arguments.
 */
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// Summary description for AdminServiceCodec.
    /// </summary>
    public static class AdminServiceCodec
    {
        public static readonly StandardStructCodec<AdminService> Instance;

        static AdminServiceCodec()
        {
            StandardStructCodec<AdminService>   c;

            // c is a short alias for Instance. Instance can be assigned here because a static
            // readonly field may be set in the static constructor.
            c = Instance = new StandardStructCodec<AdminService>();
            c.AddField("serviceType",           "serviceType");
            c.AddField("termCaps",              "termCaps");
            c.AddField("run",                   "run");
        }
    }
}
