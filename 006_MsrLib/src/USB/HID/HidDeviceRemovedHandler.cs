/*
 * Handler signature that passes the removed HidDevice as sender, along with plain EventArgs.
 */
using System;

namespace USB.HID
{
    internal delegate void HidDeviceRemovedHandler(HidDevice sender, EventArgs e);
}
