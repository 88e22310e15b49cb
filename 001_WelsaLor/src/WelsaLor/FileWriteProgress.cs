/*
 * Receives RBA file-write status events and forwards them to the dispatcher returned by
 * SynolixAgent.getDispatcher so it can show progress, passing BytesTotal as the maximum and
 * BytesWritten as the current step.
 */
using System;
using MsrLib.Logging;
using MsrLib.Rba;
using MsrLib;

namespace WelsaLor
{
    public class FileWriteProgress : IRbaFileWriteEvents
    {
        private IMsrLogger Logger;

        public FileWriteProgress(IMsrLogger Logger)
        {
            this.Logger = Logger;
        }

        public void FileWriteStatus(object reserved, RbaFileWriteStatusEventArgs e)
        {
            UpdateUIProgressBar(e.BytesTotal, e.BytesWritten);
        }

        /// <summary>
        /// Does nothing when no dispatcher is available. A disposed dispatcher or an aborted
        /// communication channel drops this update instead of throwing, and only the aborted case
        /// is logged. Any other exception reaches the caller of FileWriteStatus.
        /// </summary>
        protected virtual void UpdateUIProgressBar(int max, int step)
        {
            ISynolixCallBacks callback = SynolixAgent.getDispatcher();
            if (callback != null)
            {
                try
                {
                    callback.DisplayFileWriteProgress(max, step);
                }
                catch (System.ObjectDisposedException)
                {
                    callback = SynolixAgent.getDispatcher();
                }
                catch (System.ServiceModel.CommunicationObjectAbortedException e)
                {
                    Logger.LogMessage(MsrLogLevel.Warning, "3102" + e.Message);
                }
            }
        }
    }
}
