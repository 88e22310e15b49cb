/*
 * Status byte codes for asynchronous EMV messages, and the callback type that receives each
 * message.
 */
namespace ObviRia {
    internal enum CpxEmvAsyncMessageStatus : byte {
        Success = 0,
        EmvClosedSession=4
    }

    internal delegate AsyncMessageResult CpxEmvAsyncMessageCallback(CpxEmvCommManager sender, CpxEmvAsyncMessage message);
}
