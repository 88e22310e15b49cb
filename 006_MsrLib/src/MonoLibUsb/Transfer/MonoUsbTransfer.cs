/*
 * Holds libusb transfer result codes and transfer flags. Status values are exclusive codes, while
 * each flag is a separate bit, so ShortNotOk plus FreeBuffer is 0x03.
 */
namespace MonoLibUsb.Transfer
{
    internal enum MonoUsbTansferStatus : int
    {
        TransferCompleted = 0,
        TransferError = 1,
        TransferTimedOut = 2,
        TransferCancelled = 3,
        TransferStall = 4,
        TransferNoDevice = 5,
        TransferOverflow = 6
    }

    internal enum MonoUsbTransferFlags : byte
    {
        None = 0x00,
        TransferShortNotOk = 0x01,
        TransferFreeBuffer = 0x02,
        TransferFreeTransfer = 0x04
    }
} // end namespace MonoLibUsb.Transfer
