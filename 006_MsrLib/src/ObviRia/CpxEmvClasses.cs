/*
 * Data holders for EMV messages, plus result types that carry a success flag and an optional
 * callback to run after acknowledgement. AsyncMessageResult pairs a status with a WaitCallback.
 * AsyncMessageProcessResult wraps such a result together with the message that becomes the
 * callback's state. InvokePostAckCallback queues the callback on the thread pool and does nothing
 * when there is none.
 */
using System.Threading;

using MsrLib.Rba;
using MsrLib.Logging;

namespace ObviRia {
    class CpxEmvSyncMessage {
        public CpxEmvSyncFunction Function;
        public CpxEmvCommandStatus Status;
        public byte[] RawMessage;
        public int DataOffset;
    }

    class CpxEmvAsyncMessage {
        public CpxEmvAsyncFunction Function;
        public CpxEmvAsyncMessageStatus Status;
        public VegaEmvService Service;
        public VegaEmvReason Reason;
        public byte[] Data;
        public int DataOffset;
        public int DataCount;
    }

    struct AsyncMessageProcessResult {
        private readonly AsyncMessageResult OriginalResult;
        private readonly CpxEmvAsyncMessage Message;

        /// <summary>
        /// Success with no callback and no message.
        /// </summary>
        public static AsyncMessageProcessResult InternalSuccess {
            get { return new AsyncMessageProcessResult(AsyncMessageResult.Success, null); }
        }

        /// <summary>
        /// A result built from a callback alone counts as success. The message is kept only when a
        /// callback exists, because it is used only as that callback's state.
        /// </summary>
        public AsyncMessageProcessResult(WaitCallback callback, CpxEmvAsyncMessage message) {
            OriginalResult = new AsyncMessageResult(callback);
            Message = callback != null ? message : null;
        }
        public AsyncMessageProcessResult(AsyncMessageResult callbackResult, CpxEmvAsyncMessage message) {
            OriginalResult = callbackResult;
            if (callbackResult.PostAckCallback != null)
                Message = message;
            else
                Message = null;
        }

        public bool Success { get { return OriginalResult.Status; } }

        public void InvokePostAckCallback() {
            if (OriginalResult.PostAckCallback != null)
                ThreadPool.QueueUserWorkItem(OriginalResult.PostAckCallback, Message);
        }
    }

    struct AsyncMessageResult {
        public readonly bool Status;
        public readonly WaitCallback PostAckCallback;

        public static AsyncMessageResult Success {
            get { return new AsyncMessageResult(true, null); }
        }
        public static AsyncMessageResult Failure {
            get { return new AsyncMessageResult(false, null); }
        }
        public AsyncMessageResult(bool status, WaitCallback postAckCallback) {
            this.Status = status;
            this.PostAckCallback = postAckCallback;
        }
        public AsyncMessageResult(bool status)
            : this(status, null) {
        }
        /// <summary>
        /// A callback-only result is always a success.
        /// </summary>
        public AsyncMessageResult(WaitCallback postAckCallback)
            : this(true, postAckCallback) {
        }
    }
}
