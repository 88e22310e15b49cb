/*
 * Declares delegates and byte-valued function codes for EMV message exchange. Async function codes
 * occupy 0x04 to 0x06. Sync codes cover version, session open and close, auto init, and MAC
 * calculation and verification.
 */
using System;
using System.IO.Ports;
using MsrLib;
using MsrLib.Logging;

namespace ObviRia
{
    ////////////////////////////////////////////////
    //
    //  TeliumMessageReceivedCallback DELEGATE
    //
    //  Callback prototype for handling message receipt.
    //
    /////////////////////////

    internal delegate void TeliumMessageReceivedCallback(CpxCommManager sender, byte[] message);

    /// <summary>
    /// Receives the result for one sequence number: isAck tells whether an acknowledgement came
    /// back, and status carries the command outcome.
    /// </summary>
    internal delegate void EmvAsyncAckHandler(byte sequenceNumber, bool isAck, CpxEmvCommandStatus status);

    internal enum CpxEmvAsyncFunction : byte {
        AsyncCommand = 0x04,
        AsyncAck = 0x05,
        AsyncProblem = 0x06
    }

    internal enum CpxEmvSyncFunction : byte {
        Version = 0x01,
        OpenSession = 0x02,
        CloseSession = 0x03,
        AutoInit = 0x10,
        BinaryMacCalc = 0x43,
        BinaryMacVerify = 0x45,
    }
}
