/*
 * Keeps one fixed application identifier as a static byte array shared by every device instance.
 */
using MsrLib;
using MsrLib.Rba;
using MsrLib.Logging;

namespace ObviRia
{
    partial class RbaMsrDevice
    {
        private static readonly byte[] interac_aid = { 0xA0, 0x0, 0x0, 0x02, 0x77, 0x10, 0x10 };
    }
}
