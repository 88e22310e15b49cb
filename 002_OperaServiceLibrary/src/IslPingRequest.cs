/*
 * Returns the ping reply and keeps this exchange out of the log.
 */
namespace OperaServiceLibrary
{
    public class IslPingRequest : Request
    {
        public override string ProcessMessage( InputBase ib)
        {
            ib.context.entry.DontLog = true;
            return PingRequest;
        }
    }
}
