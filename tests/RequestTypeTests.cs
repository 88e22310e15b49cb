using WelsaLor;
using Xunit;

namespace Tests
{
    public class RequestTypeTests
    {
        // The request types 002 names reach the internal kinds its RequestProcessor and SqlServer
        // switch on: auth and capture combine as flags into a sale, lookups are database requests
        // and the offline daemon's replays are special requests.
        [Fact]
        public void OperaServiceRequestTypesReachTheKindsThatServeThem()
        {
            Assert.Equal(POSInternalRequestType.Sale, new POSRequestWrapper(POSRequestType.Authorize | POSRequestType.Capture).req);
            var query = new POSRequestWrapper(POSRequestType.Query);
            Assert.Equal(POSInternalRequestType.GetPosResponse, query.req);
            Assert.True(query.IsSpecialRequest && query.IsDatabaseRequest);
            Assert.Equal(POSInternalRequestType.GetWPPRequestInfoByMerchantReferenceCode, new POSRequestWrapper(POSRequestType.Lookup).req);
            var replay = new POSRequestWrapper(POSRequestType.ReplayOfflines);
            Assert.Equal(POSInternalRequestType.ReplayOffline, replay.req);
            Assert.False(replay.IsDatabaseRequest);
            Assert.True(new POSRequestWrapper(POSRequestType.UpdateDeviceData).IsFreewayFollowupRequest);
        }
    }
}
