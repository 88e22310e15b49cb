namespace OperaServiceLibrary.NordaRex
{
    using System;
    using WelsaLor;

    /// <summary>
    /// A POS request made from a PosiTouch message: the PosiTouch reference numbers and command
    /// travel with it.
    /// </summary>
    [Serializable]
    public class PosiTouchPOSRequest : POSRequest
    {
        public string PosiTouchRequestID { get; set; }
        public string PosiTouchOriginalRequestID { get; set; }
        public PositouchTransType PosiTouchRequestType { get; set; }
    }
}
