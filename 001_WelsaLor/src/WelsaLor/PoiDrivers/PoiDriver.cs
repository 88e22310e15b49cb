/*
 * Defines the operations every point-of-interaction driver provides, along with the shared error
 * replies and the timeout rule they use; PromptForTip returns 0.00 unless a driver overrides it.
 */
namespace WelsaLor.PoiDrivers
{
    internal abstract class PoiDriver
    {
        public abstract MsrLib.Logging.IMsrLogger Logger { get; }

        public static ResponseBase NoDevice(RequestBaseEx req)
        {
    	    return req.CreateErrorResponse("E", "3120", "NoDeviceObject");
        }

        public static ResponseBase NotSupported(RequestBaseEx req)
        {
    	    return req.CreateErrorResponse("R", "3140", "NotSupported");
        }

        /// <summary>
        /// Clamps the requested timeout: 0 or less becomes 120000, and anything above 600000
        /// becomes 600000; e.g. 45000 stays 45000.
        /// </summary>
        protected int GetTimeout(FormEntryCommon req) {
            var timeout = req.timeout;
            if (timeout <= 0)
                timeout = 120000;
            else if (timeout > 600000)
                timeout = 600000;
            return timeout;
        }

        public abstract ResponseBase FormEntry(FormEntryRequest req);
        public abstract ResponseBase LineDisplay(LineDisplayRequest req);
        public abstract ResponseBase DevInfo(DevInfoRequest req);
        public abstract ResponseBase SigCap(SigCapRequest req);
        public virtual decimal PromptForTip(PromptForTipRequest req)
        {
            return 0.00M;
        }
    }
}
