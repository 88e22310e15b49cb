/*
 * Tracks how many results were approved and their summed amount. It answers a batch-close message
 * by reporting both and then starting a new tally.
 */
using System;
using WelsaLor.Utilities;
using WelsaLor;
using Microsoft.Win32;


namespace OperaServiceLibrary
{
    internal class IslBatchState
    {
        internal int count;
        internal decimal total;

        internal IslBatchState()
        {
            count = 0;
            total = 0;
        }

        internal void AddRequest(decimal originalAmount)
        {
            count++;
            total += originalAmount;
        }
    }

    public class IslBcRequest : Request
    {
        public override string ProcessMessage(InputBase ib)
        {
            string strBRSP;
            strBRSP = GetHeader();
            strBRSP = strBRSP + SequenceNumber + " BC_RSP<FS>";
            strBRSP = strBRSP + "1<FS>";
            strBRSP = strBRSP + batchState.count.ToString() + FS;
            strBRSP = strBRSP + batchState.total.ToString() + FS;
            strBRSP = strBRSP + FS; //DateTime

            // The reset happens after the reply text is built, so the reported figures are the
            // ones accumulated before this close.
            batchState = new IslBatchState();
            return TerminateReponse(strBRSP);
        }
    }
}
