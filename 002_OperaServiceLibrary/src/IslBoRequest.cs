/*
 * Replies to a batch inquiry with the header, sequence number and BO_RSP tag, then the
 * BatchInquiry fields and an empty trailing date-time field.
 */
using System;
using System.Linq;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    public class IslBoRequest : Request
    {
        public override string ProcessMessage(InputBase ib)
        {
            string strBRSP;
            strBRSP = GetHeader();
            strBRSP = strBRSP + SequenceNumber + " BO_RSP<FS>"; //This differs from the command coming in
            strBRSP += BatchInquiry();
            strBRSP += FS; //DateTime
            return TerminateReponse(strBRSP);
        }
    }
}
