/*
 * Callback type that receives a synchronous EMV response message from the communication manager.
 */
using MsrLib.Logging;

namespace ObviRia
{
    internal delegate void CpxEmvSyncResponseCallback(CpxEmvCommManager sender, CpxEmvSyncMessage message);
}
