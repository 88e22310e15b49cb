/*
 * Wraps a CodexHelper built over a stream so that one caller at a time can claim the connection
 * and run transaction requests against it. TryLock claims it, and Release or the end of
 * SubmitTransactionRequest frees it. Each request runs on its own worker thread that sends the
 * request and receives the response, and the caller waits up to a timeout in seconds.
 * Lost-connection events from the helper are raised again with this connection as the sender.
 */
using WelsaLor.Utilities;
using System;
using System.IO;
using System.Threading;

namespace WelsaLor.SynolixConn
{
    public class SynolixConnection : IDisposable
    {
        private readonly string name;
        private CodexHelper ch;
        private TransactionResponse trsp;
        /// <summary>
        /// Set only by a TryLock that succeeds, and cleared by Release or when
        /// SubmitTransactionRequest finishes, whether it returns or throws.
        /// </summary>
        private bool inUse = false;
        private LogEntry entry;
        public event Action<SynolixConnection> ConnectionLost;

        public string Name { get { return name; } }

        public SynolixConnection(Stream s, string endpointStr, Logger logger, string name)
        {
            this.name = name;
            ch = new CodexHelper(s, endpointStr, logger, name);
            ch.ConnectionLost += Ch_ConnectionLost;
        }

        private void Ch_ConnectionLost(CodexHelper obj)
        {
            OnConnectionLost();
        }

        private void OnConnectionLost()
        {
            ConnectionLost?.Invoke(this);
        }

        public bool TryLock()
        {
            lock (this)
            {
                if (inUse)
                    return false;
                inUse = true;
                return true;
            }
        }

        public void Release()
        {
            inUse = false;
        }

        public TransactionResponse SubmitTransactionRequest(LogEntry entry, TransactionRequest treq, int timeout)
        {
            try
            {
                this.entry = entry;

                // This error response is returned unless the worker replaces it, for example when
                // Receive returns null or throws.
                trsp = new TransactionResponse
                {
                    Decision = "E",
                    ErrorCode = "3029",
                    Message = "Closed Client Connection"
                };
                var request_thread = new Thread(RequestStart);
                request_thread.Start(treq);
                // The timeout is in seconds, so a value of 30 makes Join wait 30000 ms.
                if (request_thread.Join(timeout * 1000) == false)
                {
                    // timeout
                    request_thread.Abort();
                    // The helper is shut down after the abort, then the exception is logged below
                    // and rethrown, while finally still clears inUse.
                    ch.Shutdown();
                    throw new Exception("Timeout");
                }
            }
            catch (Exception exp)
            {
                entry.LogMessage(exp);
                throw;
            }
            finally
            {
                inUse = false;
            }
            return trsp;
        }

        private void RequestStart(object treq)
        {
            try
            {
                ch.Send((MessageBase)treq, "POITRANS_REQ");

                var rsp = (TransactionResponse)ch.Receive(false);
                if (rsp != null)
                {
                    rsp.IsFromSynolix = true;
                    trsp = rsp;
                }
            }
            catch (Exception exp)
            {
                // An exception caused by the abort is not logged.
                if (exp.Message != "Thread was being aborted.")
                    entry.LogMessage(exp);
            }
        }

        public void AbortRequest()
        {
            Dispose();
        }

        public void Dispose()
        {
            // ch is null after the first call, so a second Dispose does nothing and ToString shows
            // empty brackets.
            if (ch != null)
            {
                ch.Dispose();
                ch = null;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}[{1}]", Name, ch?.ToString());
        }
    }
}
