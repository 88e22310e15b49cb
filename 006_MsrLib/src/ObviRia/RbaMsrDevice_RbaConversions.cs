/*
 * Holds the static encoding for terminal text, built once by GetRbaEncoding during type
 * initialisation.
 */
using System.Text;

using MsrLib;
using MsrLib.Rba;

namespace ObviRia
{
    partial class RbaMsrDevice
    {
        protected internal static readonly Encoding RbaEncoding = GetRbaEncoding();

    }
}
