/*
 * Soft reset kinds, numbered upward from Hard = 0, so ClearLineDisplay is 8.
 */
namespace ObviRia
{
    internal enum SoftResetType
    {
        Hard = 0,
        CancelSignature,
        CancelPin,
        ResetAmount,
        ResetSignature,
        ContinueAction,
        StopAction,
        ResetPin,
        ClearLineDisplay
    }
}
