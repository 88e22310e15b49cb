using MsrLib.Rba;

namespace WelsaLor.SynolixPal
{
    /// <summary>
    /// Lets the connection report device busy or free and file write progress to whatever UI hosts
    /// it, without depending on that UI's type.
    /// </summary>
    internal interface IPalUiControl
    {
        /// <summary>Get an IRbaFileWriteEvents object for notifications of RBA file writing events.</summary>
        /// <returns>An IRbaFileWriteEvents</returns>
        IRbaFileWriteEvents GetRbaFileWriteProgressObject();

        /// <summary>
        /// Notification of a busy device.
        /// </summary>
        /// <see cref="IRefreshableUI.DeviceBusy"/>
        void SetDeviceBusy();

        /// <summary>
        /// Notification of a free device.
        /// </summary>
        /// <see cref="IRefreshableUI.DeviceFree"/>
        void SetDeviceFree();
    }
}
