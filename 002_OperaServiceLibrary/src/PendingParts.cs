// Until the PosiTouch, OPI and HTTPS JSON parts join the build (later issues bring the PosiTouch
// listener and message, OpiAdapter/OpiMessage.cs, and Atlas/Http/FCCSslServer.cs with its host
// configuration), this file holds only the names OperaService calls there, each refusing its work.
// Each class here goes when its part joins.
using System;
using MsrLib.Logging;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A listener without the PosiTouch protocol yet: TcpListenerService closes what it accepts.
    /// </summary>
    class TCPPositouchListener : TcpListenerService
    {
    }

    class PosiTouchFCCMessage
    {
        internal PosiTouchFCCMessage(HttpRequestContext context) { }

        internal object DoIt(object message)
        {
            throw new NotSupportedException("PosiTouch requests are not handled in this build");
        }
    }
}
