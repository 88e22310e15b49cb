/*
 * Serializable HostResponseData subtype for use inside the assembly; it adds no members.
 */
using System;

namespace MsrLib {
    [Serializable]
    internal sealed class KeyData : HostResponseData {
    }
}
