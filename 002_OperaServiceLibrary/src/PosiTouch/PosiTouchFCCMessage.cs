using System;
using OperaServiceLibrary.NordaRex;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A PosiTouch credit request run as the service's POS request.
    /// </summary>
    class PosiTouchFCCMessage : InputBase
    {
        internal PosiTouchFCCMessage(HttpRequestContext context)
            : base(context)
        {
        }

        /// <summary>
        /// The reply to the PCCCreditMessage: the result of its POS request, or a decline with the
        /// reason when the request cannot be made.
        /// </summary>
        internal IPosResponse DoIt(object message)
        {
            PCCCreditMessage request = (PCCCreditMessage)message;
            PCCCreditReply reply = new PCCCreditReply(request);
            try
            {
                PosiTouchPOSRequest preq = (PosiTouchPOSRequest)request.CreateFCCRequest();
                // The original keeps its PosiTouch reference as user data; a void or gratuity
                // finds the original's request id by it.
                if (preq.RequestType == POSRequestType.Void || preq.RequestType == POSRequestType.Capture)
                    preq.RequestId = new IslDatabaseAccess().GetRequestIDFromUserData(preq.PosiTouchOriginalRequestID);
                else
                    preq.UserData = preq.PosiTouchOriginalRequestID;
                reply.ApplyPosResults(RunRequest(preq), preq);
            }
            catch (Exception e)
            {
                context.entry.LogMessage(e);
                reply.Decision = PositouchDecision.Declined;
                reply.Message = e.Message;
            }
            return reply;
        }
    }
}
