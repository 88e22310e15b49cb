/*
 * Bundles a stream device and a stream pump as creation arguments.
 */
using MsrLib;

namespace FpeLib
{
    /// <summary>
    /// FpeMsrDeviceCreateParams
    /// </summary>
    class FpeMsrDeviceCreateParams
    {
        public IGenericStreamDevice Device;

        public IStreamPump Pump;
    }
}
