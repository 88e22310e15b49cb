using System.IO.Ports;
using MsrLib;
using MsrLib.Logging;
using ObviRia;

using SimpleMsrLib;

namespace ObviRia {
    ////////////////////////////////////////////////
    //
    //  CpxScriptCommandDelegate DELEGATE
    //
    //  Callback prototype for handling script
    //  commands.
    //
    ////////////////////////////

    internal delegate bool CpxScriptCommandDelegate(CpxMsrDevice.IScriptCommandApi api);
}
