/*
 * Casts its message to POSRequest and runs it through the base RequestProcessor.
 */
using WelsaLor.Utilities;
using System;

namespace OperaServiceLibrary
{
    using WelsaLor;

    public class NvpMessage : InputBase
    {
        internal NvpMessage(HttpRequestContext context) :base(context) {}

        internal Object DoIt(object message)
        {
            return RunRequest((POSRequest)message);
        }
    }
}
