using System.Runtime.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// The lane's state as the agent reports it to the UI (ISynolixCallBacks.UpdateDeviceState).
    /// </summary>
    [DataContract]
    public enum DeviceState
    {
        [EnumMember] Closed = 0,
        [EnumMember] AwaitingSwipe = 1,
        [EnumMember] Finished = 2,
        [EnumMember] Error = 3,
        [EnumMember] Approved = 4,
        [EnumMember] Declined = 5,
        [EnumMember] Processing = 6,
        [EnumMember] AwaitingSignature = 7,
        [EnumMember] DCCNotify = 8,
        [EnumMember] ChipDecline = 9,
        [EnumMember] BadRead = 10,
        [EnumMember] TimeOut = 11,
        [EnumMember] BadRequest = 12,
        [EnumMember] InternalError = 13,
        [EnumMember] OffLine = 14,
        [EnumMember] BankErr = 15,
        [EnumMember] UserCancel = 16,
        [EnumMember] TokenAvailable = 17,
        [EnumMember] TokenError = 18,
        [EnumMember] ProcessorTimeOut = 19,
        [EnumMember] DeviceBusy = 20,
        [EnumMember] Inaccessable = 21,
        [EnumMember] LaneTimeout = 22,
        [EnumMember] DCCDeclined = 23,
        [EnumMember] NoP2PE = 24,
        [EnumMember] RemoveCard = 25,
        [EnumMember] NoDCC = 26,
        [EnumMember] TestTokenAvailable = 27,
        [EnumMember] Premature = 28,
        [EnumMember] ErrorRetry = 29,
        [EnumMember] NoDevice = 30,
        [EnumMember] InaccessableRetry = 31,
        [EnumMember] OfflineApproval = 32,
        [EnumMember] VoiceAuthRequired = 33,
        [EnumMember] OperatorCancel = 34,
        [EnumMember] Completed = 35,
        [EnumMember] AwaitingTip = 36,
    }

    /// <summary>
    /// The level of a log line sent to the UI (ISynolixCallBacks.WriteLogEntry).
    /// </summary>
    [DataContract]
    public enum LogLevel
    {
        [EnumMember] Critical = 1,
        [EnumMember] Error = 2,
        [EnumMember] Warning = 3,
        [EnumMember] Information = 4,
        [EnumMember] Verbose = 5,
        [EnumMember] Debug1 = 6,
        [EnumMember] Debug2 = 7,
        [EnumMember] Debug3 = 8,
        [EnumMember] Debug4 = 9,
    }
}
