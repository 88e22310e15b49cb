using MsrLib;
using MsrLib.Logging;

namespace ObviRia {
    internal enum CpxEmvCommandStatus
    {
        /// <summary>
        /// Only zero is success, and failures are both positive and negative, so test for Success
        /// rather than the sign.
        /// </summary>
        Success = 0,

        // Command received by EMV application was invalid.
        GeneralFailure = 1,
        EmvAppNotFound = 2,
        SessionTableFailure = 3,
        UnknownMsgVer = 4,
        AckProblem=5,
        SequenceError=6,
        SessionAlreadyOpen=7,
        SessionSendFailure=8,
        SessionRejected=9, // EMV server rejected the command.

        // Communication failures.
        WriteMessageFailure = -1,
        NoAckResponse = -2,
        ResponseTimeout = -3
    };
}
