/*
 * Answers a batch inquiry with a fixed literal message start in place of GetHeader, followed by
 * the fields BatchInquiry returns.
 */
using System.Linq.Expressions;
using WelsaLor;
using WelsaLor.Utilities;




namespace OperaServiceLibrary
{
    public class IslBiRequest : Request
    {
        public override string ProcessMessage(InputBase ib)
        {
            POSResponse response = new POSResponse();
            string strResult = "<SOH>000000001P2PE            <STX><FS>";
            strResult += BatchInquiry();

            return TerminateReponse(strResult);
        }
    }
}
