/*
 * Pairs a charge amount with the message it came from.
 */
namespace OperaServiceLibrary.NordaRex
{
    interface IPCCChargeMessage
    {
        decimal Amount { get; }
        IMessage RawMessage { get; }
    }
}
